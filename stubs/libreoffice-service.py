#!/usr/bin/python3
"""Stand-in for the LibreOffice conversion service that LibreOfficeAsService calls:
GET /api/convert and /api/compare, done by one headless soffice driven through uno."""
import argparse, json, os, shutil, signal, subprocess, sys, tempfile, time, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer
import uno
from com.sun.star.beans import PropertyValue


def properties(**values):
    return tuple(PropertyValue(Name=name, Value=value) for name, value in values.items())


def url(path):
    return uno.systemPathToFileUrl(os.path.abspath(path))


def load(path):
    document = desktop.loadComponentFromURL(url(path), "_blank", 0, properties(Hidden=True))
    if document is None:
        raise RuntimeError("Cannot load " + path)
    return document


def store(document, output):
    try:
        document.storeToURL(url(output), properties(FilterName="writer_pdf_Export"))
    finally:
        document.close(True)


def convert(query):
    source, output = query["source"], query["output"]
    store(load(source), output)


def compare(query):
    source, output = query["source"], query["output"]
    document = load(query["compare"])
    helper = context.ServiceManager.createInstanceWithContext("com.sun.star.frame.DispatchHelper", context)
    helper.executeDispatch(document.CurrentController.Frame, ".uno:CompareDocuments", "", 0, properties(URL=url(source)))
    store(document, output)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        request = urllib.parse.urlsplit(self.path)
        job = {"/api/convert": convert, "/api/compare": compare}.get(request.path)
        status, answer = 200, {"succes": True}
        try:
            if job is None:
                status, answer = 404, {"succes": False, "error": "Unknown path " + request.path}
            else:
                job(dict(urllib.parse.parse_qsl(request.query)))
        except KeyError as error:
            status, answer = 500, {"succes": False, "error": "Missing parameter %s" % error}
        except Exception as error:
            status, answer = 500, {"succes": False, "error": getattr(error, "Message", "") or str(error)}
        body = json.dumps(answer).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("--host", default="localhost")
parser.add_argument("--port", type=int, default=5001)
arguments = parser.parse_args()
profile = tempfile.mkdtemp()
pipe = "libreoffice-service-%d" % os.getpid()
office = subprocess.Popen(["soffice", "--headless", "--norestore", "-env:UserInstallation=" + url(profile),
                           "--accept=pipe,name=%s;urp;" % pipe])
resolver = uno.getComponentContext().ServiceManager.createInstanceWithContext(
    "com.sun.star.bridge.UnoUrlResolver", uno.getComponentContext())
for attempt in range(60):
    try:
        context = resolver.resolve("uno:pipe,name=%s;urp;StarOffice.ComponentContext" % pipe)
        break
    except Exception:
        time.sleep(1)
desktop = context.ServiceManager.createInstanceWithContext("com.sun.star.frame.Desktop", context)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    HTTPServer((arguments.host, arguments.port), Handler).serve_forever()
except KeyboardInterrupt:
    pass
finally:
    try:
        desktop.terminate()
    except Exception:
        pass
    office.wait()
    shutil.rmtree(profile, ignore_errors=True)
