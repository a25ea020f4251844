#!/usr/bin/env python3
"""Stand-in for the Google APIs the program calls (point the setting GOOGLE_API_BASE_URL at it):

  GET  /webmasters/v3/sites                                  Search Console properties
  POST /webmasters/v3/sites/{site}/searchAnalytics/query     Search Console rows
  GET  /v1beta/accountSummaries                              GA4 Admin: accounts and properties
  POST /v1beta/properties/{id}:runReport                     GA4 Data report
  GET  /pagespeedonline/v5/runPagespeed                      PageSpeed Insights

Search Console and GA4 answers are built from the daily rows of search_console_rows.csv and
analytics_rows.csv (pages relative to --site, days counted back from today), filtered by the
request's dates and grouped, summed and paged by its dimensions, metrics and limits. Those four
paths want "Authorization: Bearer --token" (the token google_token.py stores) and answer 401
without it. PageSpeed fetches the requested page and its scripts, styles and images, measures
time and bytes, simulates Lighthouse's network and CPU throttling for the strategy, and scores the
metrics on Lighthouse's log-normal curves; accessibility, best practices and SEO are the share of
their checks the page passes.

    python3 stubs/google_api.py --site http://127.0.0.1:8080/ [--other-site sc-domain:example.org] [--port 8701]
"""
import argparse
import csv
import datetime
import html.parser
import math
import os
import re
import time
import urllib.error
import urllib.parse
import urllib.request

from standin import Handler, serve

HERE = os.path.dirname(os.path.abspath(__file__))


def read_rows(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        rows = list(csv.DictReader(f))
    today = datetime.date.today()
    for row in rows:
        row["date"] = today - datetime.timedelta(days=int(row.pop("days_ago")))
    return rows


def error(status, message, code):
    return status, {"error": {"code": status, "message": message, "status": code}}


def parse_date(text):
    text = str(text)
    if text == "today":
        return datetime.date.today()
    if text == "yesterday":
        return datetime.date.today() - datetime.timedelta(days=1)
    if text.endswith("daysAgo"):
        return datetime.date.today() - datetime.timedelta(days=int(text[:-7]))
    return datetime.date.fromisoformat(text)


def group(rows, keys_of, sums):
    """Sums the fields in sums over rows sharing the same keys; returns {keys: totals}."""
    groups = {}
    for row in rows:
        totals = groups.setdefault(keys_of(row), dict.fromkeys(sums, 0.0))
        for name in sums:
            totals[name] += float(row[name])
    return groups


def site_base(site):
    return "https://" + site[len("sc-domain:"):] + "/" if site.startswith("sc-domain:") else site


def search_analytics(site, body):
    if site != HandlerImpl.options.site:
        return error(403, f"User does not have sufficient permission for site '{site}'.", "PERMISSION_DENIED")
    dimensions = body.get("dimensions") or []
    values = {"date": lambda r: r["date"].isoformat(), "query": lambda r: r["query"],
              "page": lambda r: urllib.parse.urljoin(site_base(site), r["page"])}
    unknown = [d for d in dimensions if d not in values]
    if unknown:
        return error(400, f"Invalid dimension: {unknown[0]}", "INVALID_ARGUMENT")
    start, end = parse_date(body["startDate"]), parse_date(body["endDate"])
    rows = [r for r in SEARCH_ROWS if start <= r["date"] <= end]
    groups = group(rows, lambda r: tuple(values[d](r) for d in dimensions), ("clicks", "impressions", "weighted"))
    ordered = sorted(groups.items(), key=lambda kv: (-kv[1]["clicks"], -kv[1]["impressions"], kv[0]))
    first = int(body.get("startRow") or 0)
    page = ordered[first:first + min(int(body.get("rowLimit") or 1000), 25000)]
    answer = {"responseAggregationType": "byPage" if "page" in dimensions else "byProperty"}
    if page:
        answer["rows"] = [{"keys": list(keys), "clicks": int(t["clicks"]), "impressions": int(t["impressions"]),
                           "ctr": t["clicks"] / t["impressions"] if t["impressions"] else 0,
                           "position": t["weighted"] / t["impressions"] if t["impressions"] else 0}
                          for keys, t in page]
    return 200, answer


GA4_METRICS = {"sessions": "sessions", "activeUsers": "active_users", "screenPageViews": "page_views", "engagedSessions": "engaged_sessions"}


def run_report(property_id, body):
    if property_id != HandlerImpl.options.property:
        return error(403, "User does not have sufficient permissions for this property.", "PERMISSION_DENIED")
    dimensions = [d["name"] for d in body.get("dimensions") or []]
    metrics = [m["name"] for m in body.get("metrics") or []]
    values = {"pageLocation": lambda r: urllib.parse.urljoin(HandlerImpl.options.site, r["page"]),
              "pagePath": lambda r: r["page"], "date": lambda r: r["date"].strftime("%Y%m%d")}
    for name in dimensions:
        if name not in values:
            return error(400, f"Field {name} is not a valid dimension.", "INVALID_ARGUMENT")
    for name in metrics:
        if name not in GA4_METRICS and name != "engagementRate":
            return error(400, f"Field {name} is not a valid metric.", "INVALID_ARGUMENT")
    ranges = [(parse_date(r["startDate"]), parse_date(r["endDate"])) for r in body.get("dateRanges") or []]
    rows = [r for r in ANALYTICS_ROWS if any(s <= r["date"] <= e for s, e in ranges)]
    groups = group(rows, lambda r: tuple(values[d](r) for d in dimensions), GA4_METRICS.values())

    def metric(totals, name):
        if name == "engagementRate":
            return totals["engaged_sessions"] / totals["sessions"] if totals["sessions"] else 0.0
        return int(totals[GA4_METRICS[name]])

    table = sorted(((keys, [metric(t, m) for m in metrics]) for keys, t in groups.items()), key=lambda kv: ([-v for v in kv[1]], kv[0]))
    first = int(body.get("offset") or 0)
    page = table[first:first + min(int(body.get("limit") or 10000), 250000)]
    answer = {"dimensionHeaders": [{"name": d} for d in dimensions],
              "metricHeaders": [{"name": m, "type": "TYPE_FLOAT" if m == "engagementRate" else "TYPE_INTEGER"} for m in metrics],
              "kind": "analyticsData#runReport"}
    if page:
        answer["rows"] = [{"dimensionValues": [{"value": k} for k in keys], "metricValues": [{"value": str(v)} for v in vals]} for keys, vals in page]
        answer["rowCount"] = len(table)
    return 200, answer


class PageParser(html.parser.HTMLParser):
    """Collects what the PageSpeed checks read from a page: resources, head tags, images, links."""

    def __init__(self):
        super().__init__()
        self.scripts, self.styles, self.images, self.links, self.meta = [], [], [], [], {}
        self.lang = self.title = None
        self.in_head, self.in_title, self.link = True, False, None

    def handle_starttag(self, tag, attrs):
        a = {k: v or "" for k, v in attrs}
        if tag == "html":
            self.lang = a.get("lang")
        elif tag == "body":
            self.in_head = False
        elif tag == "title":
            self.in_title, self.title = True, ""
        elif tag == "meta":
            if "charset" in a:
                self.meta["charset"] = a["charset"]
            if "name" in a:
                self.meta[a["name"].lower()] = a.get("content", "")
        elif tag == "script" and a.get("src"):
            # Only head scripts without async/defer hold back the first paint.
            self.scripts.append((a["src"], self.in_head and "async" not in a and "defer" not in a))
        elif tag == "link" and "stylesheet" in a.get("rel", "").lower() and a.get("href"):
            self.styles.append(a["href"])
        elif tag == "img":
            self.images.append(a)
        elif tag == "a" and "href" in a:
            self.link = [a, ""]
            self.links.append(self.link)

    def handle_endtag(self, tag):
        if tag == "head":
            self.in_head = False
        elif tag == "title":
            self.in_title = False
        elif tag == "a":
            self.link = None

    def handle_data(self, data):
        if self.in_title:
            self.title += data
        if self.link is not None:
            self.link[1] += data


def fetch(url):
    """Returns (status, headers, body, seconds to headers, seconds in all); status 0 when unreachable."""
    started = time.monotonic()
    request = urllib.request.Request(url, headers={"User-Agent": "Mozilla/5.0 (compatible; Chrome-Lighthouse)"})
    try:
        response = urllib.request.urlopen(request, timeout=30)
    except urllib.error.HTTPError as e:
        response = e
    except (urllib.error.URLError, OSError, ValueError):
        return 0, {}, b"", 0.0, 0.0
    with response:
        first = time.monotonic() - started
        body = response.read()
        return response.status, response.headers, body, first, time.monotonic() - started


# Lighthouse's simulated throttling (round trip ms, kilobits per second, CPU slowdown) and the
# p10/median control points of its metric scores, per strategy.
THROTTLING = {"mobile": (150, 1638.4, 4), "desktop": (40, 10240, 1)}
CURVES = {"mobile": {"first-contentful-paint": (1800, 3000), "speed-index": (3387, 5800), "largest-contentful-paint": (2500, 4000),
                     "total-blocking-time": (200, 600), "cumulative-layout-shift": (0.1, 0.25)},
          "desktop": {"first-contentful-paint": (934, 1600), "speed-index": (1311, 2300), "largest-contentful-paint": (1200, 2400),
                      "total-blocking-time": (150, 350), "cumulative-layout-shift": (0.1, 0.25)}}
WEIGHTS = {"first-contentful-paint": 0.1, "speed-index": 0.1, "largest-contentful-paint": 0.25, "total-blocking-time": 0.3, "cumulative-layout-shift": 0.25}
GENERIC_LINK_TEXTS = {"cliquez ici", "ici", "en savoir plus", "lire la suite", "plus", "click here", "here", "read more", "more", "learn more"}


def log_normal_score(value, p10, median):
    if value <= 0:
        return 1.0
    standardized = math.log(value / median) * 0.9061938024368232 / -math.log(p10 / median)
    return round((1 - math.erf(standardized)) / 2, 2)


def pagespeed(query):
    url, strategy = query.get("url", [""])[0], query.get("strategy", ["mobile"])[0].lower()
    if not url:
        return error(400, "Invalid value at 'url' (TYPE_STRING), \"\"", "INVALID_ARGUMENT")
    strategy = "desktop" if strategy == "desktop" else "mobile"
    status, headers, body, first, _ = fetch(url)
    if not 200 <= status < 300:
        reason = f"(Status code: {status})" if status else "(Details: net::ERR_CONNECTION_FAILED)"
        return error(400 if status else 500, f"Lighthouse returned error: {'ERRORED' if status else 'FAILED'}_DOCUMENT_REQUEST. "
                     f"Lighthouse was unable to reliably load the page you requested. {reason}", "INVALID_ARGUMENT" if status else "INTERNAL")
    page = PageParser()
    page.feed(body.decode("utf-8", "replace"))
    rtt, kbps, slowdown = THROTTLING[strategy]

    def transfer(size):
        return size * 8 / kbps

    resources = [(src, blocking, "script") for src, blocking in page.scripts] + [(href, True, "style") for href in page.styles] \
        + [(img.get("src", ""), False, "image") for img in page.images if img.get("src")]
    failed, blocking_bytes, script_costs, image_sizes = 0, 0, [], [0]
    for src, blocking, kind in resources[:40]:
        r_status, _, r_body, _, _ = fetch(urllib.parse.urljoin(url, src))
        failed += not 200 <= r_status < 300
        blocking_bytes += len(r_body) if blocking else 0
        if kind == "script":
            script_costs.append(len(r_body) / 1024 * slowdown)  # about 1 ms of parse and run per KB
        elif kind == "image":
            image_sizes.append(len(r_body))
    fcp = first * 1000 + 3 * rtt + transfer(len(body)) + (rtt + transfer(blocking_bytes) if blocking_bytes else 0)
    lcp = fcp + (rtt + transfer(max(image_sizes)) if max(image_sizes) else 0)
    values = {"first-contentful-paint": fcp, "largest-contentful-paint": lcp, "speed-index": (fcp + lcp) / 2 + sum(script_costs),
              "total-blocking-time": sum(max(0.0, c - 50) for c in script_costs),
              # Images without width and height move the content below them as they arrive.
              "cumulative-layout-shift": min(1.0, 0.05 * sum(1 for i in page.images if not (i.get("width") and i.get("height"))))}
    audits = {}
    for name, value in values.items():
        unit = "unitless" if name == "cumulative-layout-shift" else "millisecond"
        shown = f"{value:.3f}" if unit == "unitless" else f"{value:,.0f} ms" if name == "total-blocking-time" else f"{value / 1000:.1f} s"
        audits[name] = {"id": name, "score": log_normal_score(value, *CURVES[strategy][name]), "numericValue": value,
                        "numericUnit": unit, "displayValue": shown}
    robots = (page.meta.get("robots", "") + " " + headers.get("X-Robots-Tag", "")).lower()
    host = urllib.parse.urlsplit(url).hostname or ""
    viewport = page.meta.get("viewport", "")
    alts = all("alt" in i for i in page.images)
    checks = {
        "accessibility": {"html-has-lang": bool(page.lang), "document-title": bool((page.title or "").strip()), "image-alt": alts,
                          "link-name": all(text.strip() or a.get("aria-label") or a.get("title") for a, text in page.links),
                          "meta-viewport": "user-scalable=no" not in viewport.replace(" ", "") and "maximum-scale=1" not in viewport.replace(" ", "")},
        "best-practices": {"is-on-https": url.startswith("https:") or host in ("localhost", "127.0.0.1", "::1"),
                           "doctype": body.lstrip()[:9].lower() == b"<!doctype", "charset": "charset" in page.meta or "charset=" in headers.get("Content-Type", ""),
                           "errors-in-console": failed == 0},
        "seo": {"http-status-code": True, "document-title": bool((page.title or "").strip()), "meta-description": bool(page.meta.get("description", "").strip()),
                "is-crawlable": "noindex" not in robots, "viewport": "width=" in viewport, "image-alt": alts,
                "link-text": all(text.strip().lower() not in GENERIC_LINK_TEXTS for _, text in page.links)}}
    categories = {"performance": {"id": "performance", "score": round(sum(audits[n]["score"] * w for n, w in WEIGHTS.items()), 2)}}
    for category, results in checks.items():
        categories[category] = {"id": category, "score": round(sum(results.values()) / len(results), 2)}
        for name, passed in results.items():
            audits.setdefault(name, {"id": name, "score": 1 if passed else 0})
    wanted = [c.lower() for c in query.get("category", ["performance"])]
    now = datetime.datetime.now(datetime.timezone.utc).isoformat().replace("+00:00", "Z")
    return 200, {"id": url, "analysisUTCTimestamp": now,
                 # No field data exists for a page nobody has visited with Chrome.
                 "loadingExperience": {"id": url, "initial_url": url},
                 "lighthouseResult": {"requestedUrl": url, "finalUrl": url, "fetchTime": now,
                                      "configSettings": {"formFactor": strategy, "locale": query.get("locale", ["en"])[0]},
                                      "categories": {k: v for k, v in categories.items() if k in wanted}, "audits": audits}}


class HandlerImpl(Handler):
    def authorized(self):
        if self.headers.get("Authorization", "") == "Bearer " + self.options.token:
            return True
        self.reply_json(*error(401, "Request is missing required authentication credential. Expected OAuth 2 access token.", "UNAUTHENTICATED"))
        return False

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        name = urllib.parse.urlsplit(self.options.site).hostname
        if url.path == "/pagespeedonline/v5/runPagespeed":
            self.reply_json(*pagespeed(urllib.parse.parse_qs(url.query)))
        elif url.path not in ("/webmasters/v3/sites", "/v1beta/accountSummaries"):
            self.reply_json(*error(404, "Not Found", "NOT_FOUND"))
        elif not self.authorized():
            pass
        elif url.path == "/webmasters/v3/sites":
            self.reply_json(200, {"siteEntry": [{"siteUrl": site, "permissionLevel": "siteOwner"} for site in self.options.other_site + [self.options.site]]})
        else:
            self.reply_json(200, {"accountSummaries": [{"name": "accountSummaries/1", "account": "accounts/1", "displayName": name,
                                                        "propertySummaries": [{"property": "properties/" + self.options.property, "displayName": name}]}]})

    def do_POST(self):
        path = urllib.parse.urlsplit(self.path).path
        query = re.fullmatch(r"/webmasters/v3/sites/([^/]+)/searchAnalytics/query", path)
        report = re.fullmatch(r"/v1beta/properties/([^/:]+):runReport", path)
        if not query and not report:
            self.reply_json(*error(404, "Not Found", "NOT_FOUND"))
        elif self.authorized():
            body = self.read_json()
            self.reply_json(*(search_analytics(urllib.parse.unquote(query.group(1)), body) if query
                              else run_report(urllib.parse.unquote(report.group(1)), body)))


SEARCH_ROWS = read_rows("search_console_rows.csv")
for _row in SEARCH_ROWS:
    # Position is averaged weighted by impressions, as Search Console reports it.
    _row["weighted"] = float(_row["position"]) * float(_row["impressions"])
ANALYTICS_ROWS = read_rows("analytics_rows.csv")

if __name__ == "__main__":
    parser = argparse.ArgumentParser(prog="google_api.py", description=__doc__.splitlines()[0])
    parser.add_argument("--site", required=True, help="the Search Console property and GA4 site the data rows belong to")
    parser.add_argument("--other-site", action="append", default=[], help="another Search Console property of the account, listed before --site")
    parser.add_argument("--property", default="400000001", help="the GA4 property id")
    parser.add_argument("--token", default="stand-in-access-token", help="the bearer token accepted")
    serve(HandlerImpl, parser, 8701)
