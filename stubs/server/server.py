#!/usr/bin/env python3
# Stands in for the game's web servers, which are not reachable from here: fruitfeed.example
# (connect.txt, which the game polls to see whether it has internet, and ingameupdate.php, which
# takes the player's score) and uploads.example (the SOAP Upload service at
# /yoshi/Uploader/Service1.asmx that takes the zipped logs). It is an HTTP proxy-style server on
# 127.0.0.1: point the game at it with http_proxy=http://127.0.0.1:<port>, and every request
# arrives here with its full url. Each request is logged on standard output.
#
#   python3 stubs/server/server.py [--port 8080] [--new] [--dir uploads]
#
# --new: the score reply is "new,<unix seconds>" (the game resets its score to 0) instead of
# "ok,<unix seconds>". --dir: the folder where uploaded files are saved under their base name.
# Python 3 standard library only.

import argparse
import base64
import os
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

TEMPURI = "{http://tempuri.org/}"

UPLOAD_RESPONSE = (
	'<?xml version="1.0" encoding="utf-8"?>'
	'<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/" '
	'xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" '
	'xmlns:xsd="http://www.w3.org/2001/XMLSchema">'
	'<soap:Body><UploadResponse xmlns="http://tempuri.org/">'
	'<UploadResult>true</UploadResult></UploadResponse></soap:Body></soap:Envelope>')


class Handler(BaseHTTPRequestHandler):
	protocol_version = "HTTP/1.1"
	new = False
	folder = "uploads"

	def log_message(self, format, *args):
		pass

	def log(self, status, detail=""):
		print("%s %s %s -> %d %s" % (time.strftime("%H:%M:%S"), self.command, self.path, status, detail), flush=True)

	def reply(self, status, body, ctype="text/plain", detail=""):
		data = body.encode("utf-8")
		self.send_response(status)
		self.send_header("Content-Type", ctype)
		self.send_header("Content-Length", str(len(data)))
		# One request a connection: Mono stalls now and then on a kept-alive proxy connection.
		self.send_header("Connection", "close")
		self.end_headers()
		self.wfile.write(data)
		self.log(status, detail)

	def target(self):
		url = urlsplit(self.path)
		host = url.hostname or (self.headers.get("Host") or "").split(":")[0]
		return host, url.path, parse_qs(url.query)

	def do_GET(self):
		host, path, query = self.target()
		if host == "fruitfeed.example" and path == "/connect.txt":
			self.reply(200, "connected")
		elif host == "fruitfeed.example" and path == "/ingameupdate.php":
			args = dict((k, query.get(k, [""])[0]) for k in ("name", "mac", "code"))
			body = "%s,%d" % ("new" if self.new else "ok", int(time.time()))
			self.reply(200, body, detail="name=%(name)s mac=%(mac)s code=%(code)s" % args + " reply=" + body)
		else:
			self.reply(404, "not found")

	def do_POST(self):
		host, path, query = self.target()
		data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
		if host == "uploads.example" and path == "/yoshi/Uploader/Service1.asmx":
			upload = ET.fromstring(data).find(".//" + TEMPURI + "Upload")
			name = os.path.basename((upload.findtext(TEMPURI + "filename") or "").replace("\\", "/"))
			content = base64.b64decode(upload.findtext(TEMPURI + "data") or "")
			os.makedirs(self.folder, exist_ok=True)
			with open(os.path.join(self.folder, name), "wb") as f:
				f.write(content)
			self.reply(200, UPLOAD_RESPONSE, "text/xml; charset=utf-8",
				"Upload filename=%s bytes=%d saved=%s" % (name, len(content), os.path.join(self.folder, name)))
		else:
			self.reply(404, "not found")


def main():
	p = argparse.ArgumentParser(description="Game server stand-in (HTTP proxy-style, 127.0.0.1).")
	p.add_argument("--port", type=int, default=8080)
	p.add_argument("--new", action="store_true", help='answer the score with "new,<unix seconds>"')
	p.add_argument("--dir", default="uploads", help="folder for uploaded files")
	a = p.parse_args()
	Handler.new = a.new
	Handler.folder = a.dir
	server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
	print("listening on 127.0.0.1:%d (%s replies), uploads to %s" % (a.port, "new" if a.new else "ok", a.dir), flush=True)
	try:
		server.serve_forever()
	except KeyboardInterrupt:
		pass


if __name__ == "__main__":
	main()
