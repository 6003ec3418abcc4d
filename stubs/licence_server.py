#!/usr/bin/env python3
"""Stand-in for the cloud licence service, which cannot be had here.

It listens on 127.0.0.1 at the port of CloudApiUrl in src/App.config and looks each activation up in
licences.json beside it, but it ALWAYS refuses: it issues no licences. Refusals come with HTTP 200 and
a JSON body, as the dialog reads them. Start: python3 stubs/licence_server.py
"""
import json
import os
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
FIELDS = ("email", "license_key", "machine_id", "pc_name")


def refusal(code, message):
    return {"success": False, "code": code, "message": message}


def answer(body, licences):
    try:
        request = json.loads(body)
    except ValueError:
        return refusal("BAD_REQUEST", "The request is not JSON.")
    if not isinstance(request, dict) or request.get("action") != "activate_license":
        return refusal("BAD_REQUEST", "Unknown action.")
    missing = [field for field in FIELDS if not isinstance(request.get(field), str) or not request[field]]
    if missing:
        return refusal("BAD_REQUEST", "Missing field: " + ", ".join(missing) + ".")
    licence = next((entry for entry in licences
                    if entry["email"].lower() == request["email"].lower()
                    and entry["license_key"].upper() == request["license_key"].upper()), None)
    if licence is None:
        return refusal("INVALID_LICENSE", "No licence matches this email and key.")
    bound = licence["bound_devices"]
    if request["machine_id"] not in bound and len(bound) >= licence["max_devices"]:
        return refusal("DEVICE_LIMIT_REACHED",
                       "This licence is already in use on its limit of %d PC(s)." % licence["max_devices"])
    return refusal("NOT_ISSUED", "This stand-in licence service issues no licences.")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        with open(os.path.join(HERE, "licences.json")) as data:
            reply = json.dumps(answer(body, json.load(data))).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


if __name__ == "__main__":
    config = ElementTree.parse(os.path.join(HERE, "..", "src", "App.config"))
    url = config.find(".//add[@key='CloudApiUrl']").get("value")
    HTTPServer(("127.0.0.1", urlparse(url).port), Handler).serve_forever()
