#!/usr/bin/env python3
"""Stands in for Google sign-in (the browser consent of GoogleWebAuthorizationBroker).

Writes the token the sign-in would have stored, where the program's FileDataStore reads it
(LocalApplicationData/ALLANIX SEO Crawler/google/tokens, file "<TokenResponse type>-<user>"), with
an access token google_api.py accepts, a refresh token and a ten-year lifetime, so the broker
hands back a credential without opening a browser and never needs to refresh it. Run it after
importing stubs/google-client-secrets.json, since importing a client deletes stored tokens.

    python3 stubs/google_token.py [--token stand-in-access-token] [--folder DIR]
"""
import argparse
import datetime
import json
import os

SCOPES = "https://www.googleapis.com/auth/webmasters.readonly https://www.googleapis.com/auth/analytics.readonly"


def local_application_data():
    # The folder .NET's Environment.SpecialFolder.LocalApplicationData names on each system.
    if os.name == "nt":
        return os.environ["LOCALAPPDATA"]
    return os.environ.get("XDG_DATA_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share")


parser = argparse.ArgumentParser(prog="google_token.py", description=__doc__.splitlines()[0])
parser.add_argument("--token", default="stand-in-access-token", help="the access token to store")
parser.add_argument("--user", default="allanix-seo-crawler", help="the user key the program signs in with")
parser.add_argument("--folder", default=os.path.join(local_application_data(), "ALLANIX SEO Crawler", "google", "tokens"))
options = parser.parse_args()

now = datetime.datetime.now()
os.makedirs(options.folder, exist_ok=True)
path = os.path.join(options.folder, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + options.user)
with open(path, "w", encoding="utf-8") as f:
    json.dump({"access_token": options.token, "token_type": "Bearer", "expires_in": 10 * 365 * 24 * 3600,
               "refresh_token": "stand-in-refresh-token", "scope": SCOPES,
               "Issued": now.isoformat(timespec="seconds"),
               "IssuedUtc": now.astimezone(datetime.timezone.utc).replace(tzinfo=None).isoformat(timespec="seconds") + "Z"}, f)
print(path)
