#!/usr/bin/env python3
"""Stand-in for the live search engine the program reads results pages from (DuckDuckGo's HTML
page, https://html.duckduckgo.com/html/; point the setting SERP_ENDPOINT at it).

Answers GET or POST with q (the query), kl (region, echoed back) and s (offset of the first
result) on any path with a results page in DuckDuckGo's HTML markup: one div.result per hit with
the target URL as the href of its a.result__a, then a "next" form carrying the following offset.
The hits are the documents of search_index.json (url, title, text) that contain a query term,
ranked by a term-frequency score (a term counts three times in the title, once in the text).

    python3 stubs/search_engine.py [--port 8702] [--index stubs/search_index.json] [--page-size 10]
"""
import argparse
import html
import json
import os
import re
import unicodedata
import urllib.parse

from standin import Handler, serve


def terms(text):
    # Case and accents are ignored, as search engines do: "Référencement" matches "referencement".
    plain = "".join(c for c in unicodedata.normalize("NFKD", text.casefold()) if not unicodedata.combining(c))
    return re.findall(r"\w+", plain)


def rank(documents, query):
    wanted = set(terms(query))
    scored = []
    for doc in documents:
        title, text = terms(doc["title"]), terms(doc["text"])
        score = sum(3 * title.count(t) + text.count(t) for t in wanted)
        if score:
            scored.append((-score, doc["url"], doc))
    return [doc for _, _, doc in sorted(scored, key=lambda x: x[:2])]


def results_page(query, region, offset, hits, page_size):
    shown = hits[offset:offset + page_size]
    e = html.escape
    blocks = [f"""<div class="result results_links results_links_deep web-result">
  <div class="links_main links_deep result__body">
    <h2 class="result__title"><a rel="nofollow" class="result__a" href="{e(d['url'])}">{e(d['title'])}</a></h2>
    <div class="result__extras"><div class="result__extras__url"><a class="result__url" href="{e(d['url'])}">{e(urllib.parse.urlsplit(d['url']).netloc)}</a></div></div>
    <a class="result__snippet" href="{e(d['url'])}">{e(d['text'][:160])}</a>
  </div>
</div>""" for d in shown] or ['<div class="no-results">No results.</div>']
    if offset + page_size < len(hits):
        blocks.append(f"""<div class="nav-link"><form action="/html/" method="post">
  <input type="submit" class="btn btn--alt" value="Next"><input type="hidden" name="q" value="{e(query)}">
  <input type="hidden" name="s" value="{offset + page_size}"><input type="hidden" name="kl" value="{e(region)}">
</form></div>""")
    body = "\n".join(blocks)
    return f"""<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>{e(query)} at DuckDuckGo</title></head>
<body><div id="links" class="results">
{body}
</div></body></html>"""


class HandlerImpl(Handler):
    def answer(self, fields):
        query = fields.get("q", [""])[0]
        offset = int(fields.get("s", ["0"])[0] or 0)
        # The index is read on each request, so edits to it show on the next search.
        with open(self.options.index, encoding="utf-8") as f:
            hits = rank(json.load(f), query)
        self.reply(200, results_page(query, fields.get("kl", [""])[0], max(0, offset), hits, self.options.page_size), "text/html; charset=UTF-8")

    def do_GET(self):
        self.answer(urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query))

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.answer(urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8")))


if __name__ == "__main__":
    parser = argparse.ArgumentParser(prog="search_engine.py", description=__doc__.splitlines()[0])
    parser.add_argument("--index", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "search_index.json"))
    parser.add_argument("--page-size", type=int, default=10)
    serve(HandlerImpl, parser, 8702)
