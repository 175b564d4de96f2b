#!/usr/bin/env python3
# Stand-in for the Telegram Bot API (https://api.telegram.org), sendDocument only:
# POST /bot<token>/sendDocument (multipart: chat_id, caption, document) keeps the received
# document under its file name in --dir and answers {"ok":true,"result":{...}};
# a request without chat_id or document gets HTTP 400 {"ok":false,"description":...}.
import argparse, json, os, re, time
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=8766)
args.add_argument("--dir", required=True)
opts = args.parse_args()
os.makedirs(opts.dir, exist_ok=True)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if not re.fullmatch(r"/bot[^/]+/sendDocument", self.path):
            return self.answer(404, {"ok": False, "error_code": 404, "description": "Not Found"})
        data = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n"
        fields = {}
        message = BytesParser(policy=HTTP).parsebytes(head + data)
        if message.is_multipart():
            for part in message.iter_parts():
                name = part.get_param("name", header="content-disposition")
                fields[name] = (part.get_filename(), part.get_payload(decode=True))
        if "chat_id" not in fields or not (fields.get("document") or (None,))[0]:
            return self.answer(400, {"ok": False, "error_code": 400,
                                     "description": "Bad Request: chat_id and document are required"})
        file_name, content = fields["document"]
        with open(os.path.join(opts.dir, os.path.basename(file_name)), "wb") as f:
            f.write(content)
        self.answer(200, {"ok": True, "result": {
            "message_id": int(time.time()), "date": int(time.time()),
            "chat": {"id": fields["chat_id"][1].decode()},
            "caption": (fields.get("caption") or (None, b""))[1].decode(),
            "document": {"file_name": file_name, "file_size": len(content)}}})


ThreadingHTTPServer(("127.0.0.1", opts.port), Handler).serve_forever()
