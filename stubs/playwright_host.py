#!/usr/bin/env python3
"""Stand-in for Playwright's browser download host (cdn.playwright.dev; point the environment
variable PLAYWRIGHT_DOWNLOAD_HOST at it, then run the program's "install Chromium" job).

For each Linux archive `playwright install chromium` asks for, it builds a zip holding, at the
path Playwright then launches, a small launcher that runs this machine's browser (Debian's package
`chromium`, /usr/bin/chromium) or ffmpeg:
  /builds/cft/<version>/linux64/chrome-linux64.zip                -> chrome-linux64/chrome
  /builds/cft/<version>/linux64/chrome-headless-shell-linux64.zip -> chrome-headless-shell-linux64/chrome-headless-shell
  (and the linux-arm64 / chrome-*-linux-arm64.zip names the same way)
  /builds/ffmpeg/<revision>/ffmpeg-linux.zip                      -> ffmpeg-linux
Other archives (Firefox, WebKit, macOS, Windows) have nothing to stand on here and answer 404.

    python3 stubs/playwright_host.py [--port 8703] [--chromium /usr/bin/chromium] [--ffmpeg /usr/bin/ffmpeg]
"""
import argparse
import io
import posixpath
import re
import zipfile

from standin import Handler, serve


def launcher_path(archive):
    """The launcher's path inside the archive, or None for an archive this host cannot stand in for.

    Both ffmpeg-linux.zip (x64) and ffmpeg-linux-arm64.zip hold the executable as ffmpeg-linux."""
    stem = archive[:-len(".zip")]
    match = re.fullmatch(r"(chrome|chrome-headless-shell)-linux(64|-arm64)", stem)
    if match:
        return f"{stem}/{match.group(1)}"
    return "ffmpeg-linux" if stem in ("ffmpeg-linux", "ffmpeg-linux-arm64") else None


class HandlerImpl(Handler):
    def do_GET(self):
        archive = posixpath.basename(self.path.split("?")[0])
        inner = launcher_path(archive) if self.path.startswith("/builds/") and archive.endswith(".zip") else None
        if inner is None:
            self.reply(404, f"No stand-in for {self.path}\n", "text/plain")
            return
        program = self.options.ffmpeg if inner == "ffmpeg-linux" else self.options.chromium
        entry = zipfile.ZipInfo(inner, date_time=(2026, 1, 1, 0, 0, 0))
        entry.external_attr = 0o100755 << 16  # a regular, executable file once unpacked
        data = io.BytesIO()
        with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
            z.writestr(entry, f'#!/bin/sh\n# Launcher from the Playwright download stand-in.\nexec {program} "$@"\n')
        self.reply(200, data.getvalue(), "application/zip")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(prog="playwright_host.py", description=__doc__.splitlines()[0])
    parser.add_argument("--chromium", default="/usr/bin/chromium", help="the browser the launchers run")
    parser.add_argument("--ffmpeg", default="/usr/bin/ffmpeg", help="the ffmpeg the ffmpeg launcher runs")
    serve(HandlerImpl, parser, 8703)
