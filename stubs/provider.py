#!/usr/bin/env python3
"""Stand-in for the SMS provider, which can't be had here (not the real provider).

    python3 stubs/provider.py HOST PORT DATADIR

Serves what the service posts to (form fields, web.config sms.* settings):
  /api/confirm, /legacy/confirm  ApiKey, PhoneNumber: is the number wireless? (IsNumberACellPhone)
  /api/send                      ApiKey, PhoneNumber, FromSMS, ClientUserId, Message (Dispatch)
  /legacy/send                   the same without FromSMS; answers in the older <SMS> form
  /api/shorten                   APIKey, Url, Campaign, Reference, ExpirationDays (LinkShortenRequest):
                                 records Url under a new short code in DATADIR/links.log and answers
                                 the short link in Response/ShortLink/url
  /api/store                     APIKey, b64Filedata, FileName, Campaign, Reference, ExpirationDays
                                 (FileStoreRequest): saves the decoded file as
                                 DATADIR/files/<code>/<FileName> and answers its URL in Response/url
  GET /                          "up" (for the start scripts)
Checks each request (a known provider key, a phone number, a message) and answers in the XML that
CheckConfirmation, ApiCallErrored and ApiSendErrored read, with a failure reply (HTTP 200, Success
false or Status 0) when a check fails. Each accepted message is one JSON line in
DATADIR/messages.log. Known keys: stubs/provider-keys.txt; numbers: stubs/provider-numbers.txt
(both read on each request). Another method is one more entry in HANDLERS: a function of the
form fields and the request (its headers, and raw_body for a body that is not a form).
"""
import base64
import json
import os
import re
import sys
import threading
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

STUBS = os.path.dirname(os.path.abspath(__file__))
DATADIR = "."
LOCK = threading.Lock()
MESSAGE_MAX_LENGTH = 160


def data_lines(name):
    with open(os.path.join(STUBS, name), encoding="utf-8") as f:
        return [line.split() for line in f if line.strip() and not line.lstrip().startswith("#")]


def known_keys():
    return {fields[0] for fields in data_lines("provider-keys.txt")}


def lookup_number(number):
    """The longest listed prefix of the number: (type, carrier, city, state), or None."""
    best = None
    for fields in data_lines("provider-numbers.txt"):
        prefix = fields[0]
        if number.startswith(prefix) and (best is None or len(prefix) > len(best[0])):
            best = fields
    if best is None:
        return None
    words = best[1:] + ["", "", "", ""]
    return words[0], words[1].replace("_", " "), words[2].replace("_", " "), words[3]


def xml(root, **fields):
    body = "".join("<{0}>{1}</{0}>".format(k, escape(str(v))) for k, v in fields.items())
    return '<?xml version="1.0" encoding="utf-8"?><{0}>{1}</{0}>'.format(root, body)


def failed(reason):
    return xml("Response", Success="false", Data=reason)


def check(form, need_from):
    """The first failed check's reason, or None."""
    if form.get("ApiKey", "") not in known_keys():
        return "Unknown provider key."
    if not re.fullmatch(r"\d{10,13}", form.get("PhoneNumber", "")):
        return "PhoneNumber is missing or invalid."
    if need_from and not re.fullmatch(r"\d{5,13}", form.get("FromSMS", "")):
        return "FromSMS is missing or invalid."
    message = form.get("Message", "")
    if not message.strip():
        return "Message is missing or empty."
    if len(message) > MESSAGE_MAX_LENGTH:
        return "Message is longer than {0} characters.".format(MESSAGE_MAX_LENGTH)
    return None


def record(api, form):
    entry = {
        "id": uuid.uuid4().hex,
        "time": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "api": api,
        "key": form.get("ApiKey"),
        "to": form.get("PhoneNumber"),
        "from": form.get("FromSMS"),
        "user": form.get("ClientUserId"),
        "message": form.get("Message"),
    }
    with LOCK, open(os.path.join(DATADIR, "messages.log"), "a", encoding="utf-8") as f:
        f.write(json.dumps(entry) + "\n")
    return entry["id"]


def confirm(form, request):
    if form.get("ApiKey", "") not in known_keys():
        return failed("Unknown provider key.")
    number = form.get("PhoneNumber", "")
    if not re.fullmatch(r"\d{10,13}", number):
        return failed("PhoneNumber is missing or invalid.")
    found = lookup_number(number)
    if found is None:
        return failed("Number not found.")
    kind, carrier, city, state = found
    return xml("Response", Success="true", Wireless=str(kind == "wireless").lower(),
               Company=carrier, RC=city, State=state)


def send(form, request):
    reason = check(form, True)
    if reason:
        return failed(reason)
    return xml("Response", Success="true", Data=record("api", form))


def legacy_send(form, request):
    reason = check(form, False)
    if reason:
        return xml("SMS", Status="0", Value=reason)
    return xml("SMS", Status="1", Value=record("legacy", form))


def own_url(request, path):
    """An address on this stand-in itself, as the request named it."""
    return "http://{0}/{1}".format(request.headers.get("Host", "127.0.0.1"), path)


def shorten(form, request):
    if form.get("APIKey", "") not in known_keys():
        return failed("Unknown provider key.")
    url = form.get("Url", "")
    parts = urlparse(url)
    if parts.scheme not in ("http", "https") or not parts.netloc:
        return failed("Url is missing or invalid.")
    entry = {
        "code": uuid.uuid4().hex[:8],
        "time": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "url": url,
        "campaign": form.get("Campaign"),
        "reference": form.get("Reference"),
        "expiry_days": form.get("ExpirationDays"),
    }
    with LOCK, open(os.path.join(DATADIR, "links.log"), "a", encoding="utf-8") as f:
        f.write(json.dumps(entry) + "\n")
    return ('<?xml version="1.0" encoding="utf-8"?><Response><Success>true</Success>'
            "<ShortLink><url>{0}</url></ShortLink></Response>").format(escape(own_url(request, "s/" + entry["code"])))


def store(form, request):
    if form.get("APIKey", "") not in known_keys():
        return failed("Unknown provider key.")
    try:
        data = base64.b64decode(form.get("b64Filedata", ""), validate=True)
    except ValueError:
        return failed("b64Filedata is not base64.")
    if not data:
        return failed("b64Filedata is missing or empty.")
    name = re.sub(r"[^A-Za-z0-9._-]", "_", os.path.basename(form.get("FileName", ""))).lstrip(".") or "file"
    code = uuid.uuid4().hex[:8]
    folder = os.path.join(DATADIR, "files", code)
    os.makedirs(folder)
    with open(os.path.join(folder, name), "wb") as f:
        f.write(data)
    return xml("Response", Success="true", url=own_url(request, "files/{0}/{1}".format(code, name)))


HANDLERS = {
    "/api/confirm": confirm,
    "/api/send": send,
    "/api/shorten": shorten,
    "/api/store": store,
    "/legacy/confirm": confirm,
    "/legacy/send": legacy_send,
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers Expect: 100-continue, which .NET sends with a POST

    def answer(self, status, text, content_type="text/xml; charset=utf-8"):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_form(self, form_text):
        url = urlparse(self.path)
        handler = HANDLERS.get(url.path.rstrip("/"))
        if handler is None:
            self.answer(404, failed("Unknown method."))
            return
        form = {k: v[0] for k, v in parse_qs(url.query).items()}
        form.update({k: v[0] for k, v in parse_qs(form_text, keep_blank_values=True).items()})
        self.raw_body = form_text
        self.answer(200, handler(form, self))

    def do_GET(self):
        if urlparse(self.path).path == "/":
            self.answer(200, "SMS provider stand-in: up\n", "text/plain; charset=utf-8")
        else:
            self.handle_form("")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.handle_form(self.rfile.read(length).decode("utf-8"))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))


def main():
    global DATADIR
    host, port, DATADIR = sys.argv[1], int(sys.argv[2]), sys.argv[3]
    os.makedirs(DATADIR, exist_ok=True)
    ThreadingHTTPServer((host, port), Handler).serve_forever()


if __name__ == "__main__":
    main()
