#!/usr/bin/env python3
# Stand-in for the downloader's servers: the download host (downloads.example),
# the statistics server (stats.example) and Loggly (logs.example), all in one
# HTTP server that the downloader reaches through http_proxy.
#
# Usage: python3 stubs/server.py [port] [root] [log]
#   port  default 8808
#   root  folder of served files, default: www beside this script
#   log   request log (one line per request), default: server.log beside this
#         script; uploads are saved to <folder of the log>/uploads/
import os
import re
import sys
import threading
import traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

HERE = os.path.dirname(os.path.abspath(__file__))
PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8808
ROOT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "www"))
LOG = os.path.abspath(sys.argv[3] if len(sys.argv) > 3 else os.path.join(HERE, "server.log"))
UPLOADS = os.path.join(os.path.dirname(LOG), "uploads")

lock = threading.Lock()
upload_counter = [0]
log_file = None


def write_log(method, path, detail):
    line = "%s %s %s" % (method, path, detail)
    line = line.replace("\r", "").replace("\n", "")
    with lock:
        log_file.write(line + "\n")
        log_file.flush()


def save_upload(filename, data):
    name = filename.replace("\\", "/").split("/")[-1]
    name = re.sub(r"[^A-Za-z0-9._-]", "_", name).lstrip(".") or "upload"
    with lock:
        os.makedirs(UPLOADS, exist_ok=True)
        while True:
            upload_counter[0] += 1
            target = os.path.join(UPLOADS, "%d_%s" % (upload_counter[0], name))
            if not os.path.exists(target):
                break
        with open(target, "wb") as f:
            f.write(data)
    return target


def parse_multipart(content_type, body):
    """Returns (filename, bytes) of the part named "file" (or the first part
    with a filename), or None."""
    m = re.search(r'boundary=(?:"([^"]+)"|([^;\s]+))', content_type, re.I)
    if not m:
        return None
    delim = b"--" + (m.group(1) or m.group(2)).encode("latin-1")
    pos = body.find(delim)
    found = None
    while pos >= 0:
        pos += len(delim)
        if body[pos:pos + 2] == b"--":
            break
        head_end = body.find(b"\r\n\r\n", pos)
        if head_end < 0:
            break
        headers = body[pos:head_end].decode("utf-8", "replace")
        data_start = head_end + 4
        data_end = body.find(b"\r\n" + delim, data_start)
        if data_end < 0:
            break
        fn = re.search(r'filename="([^"]*)"|filename=([^;\s]+)', headers, re.I)
        name = re.search(r'\bname="([^"]*)"|\bname=([^;\s]+)', headers, re.I)
        if fn:
            part = ((fn.group(1) if fn.group(1) is not None else fn.group(2)), body[data_start:data_end])
            if name and (name.group(1) or name.group(2)) == "file":
                return part
            if found is None:
                found = part
        pos = data_end + 2
    return found


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "StubServer/1.0"

    def log_message(self, format, *args):
        pass  # no stderr access log

    def handle(self):
        try:
            super().handle()
        except (ConnectionResetError, BrokenPipeError):
            pass  # the client closed a kept-alive connection

    def __getattr__(self, name):
        # Any method (PUT, DELETE, CONNECT, ...) goes to the same handler.
        if name.startswith("do_"):
            return self.handle_any
        raise AttributeError(name)

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def reply(self, status, body=b"", headers=None, send_body=True):
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.sent = True
        if send_body and body:
            self.wfile.write(body)

    def log(self, method, path, detail):
        self.logged = True
        write_log(method, path, detail)

    def handle_any(self):
        self.sent = False
        self.logged = False
        method = self.command
        path = self.path
        m = re.match(r"^[A-Za-z][A-Za-z0-9+.-]*://[^/?#]*", path)
        if m:
            path = path[m.end():] or "/"
        try:
            self.route(method, path)
        except (BrokenPipeError, ConnectionResetError):
            self.close_connection = True  # client went away (e.g. aborted download)
            if not self.logged:
                self.log(method, path, "500")
        except Exception:
            traceback.print_exc()
            self.close_connection = True
            if not self.logged:
                self.log(method, path, "500")
            if not self.sent:
                try:
                    self.reply(500, b"Internal Server Error")
                except OSError:
                    pass

    def route(self, method, path):
        route = path.split("?", 1)[0]
        if method == "CONNECT":
            self.close_connection = True
            self.log(method, path, "404")
            self.reply(404)
            return
        body = self.read_body()
        if method == "GET" and route == "/action":
            self.log(method, path, "OK")
            self.reply(200, b"OK", {"Content-Type": "text/plain"})
        elif method == "POST" and route in ("/exception", "/sysinfo"):
            self.log(method, path, body.decode("utf-8", "replace"))
            self.reply(200, b"OK", {"Content-Type": "text/plain"})
        elif method == "POST" and route in ("/msilog", "/dotnetInstall"):
            part = parse_multipart(self.headers.get("Content-Type", ""), body)
            if part is None:
                self.log(method, path, "400")
                self.reply(400, b"no file part")
                return
            target = save_upload(part[0], part[1])
            self.log(method, path, target)
            self.reply(200, b"OK", {"Content-Type": "text/plain"})
        elif method == "POST" and re.match(r"^/inputs/[^/]+/tag/[^/]+/?$", route):
            self.log(method, path, body.decode("utf-8", "replace"))
            self.reply(200, b'{"response":"ok"}', {"Content-Type": "application/json"})
        elif method in ("GET", "HEAD"):
            self.serve_file(method, path, route)
        else:
            self.log(method, path, "404")
            self.reply(404, b"Not Found")

    def serve_file(self, method, path, route):
        rel = unquote(route.split("#", 1)[0]).lstrip("/")
        full = os.path.normpath(os.path.join(ROOT, rel))
        if not (full == ROOT or full.startswith(ROOT + os.sep)) or not os.path.isfile(full):
            self.log(method, path, "404")
            self.reply(404, b"Not Found", send_body=(method != "HEAD"))
            return
        size = os.path.getsize(full)
        start, end, status = 0, size - 1, 200
        headers = {"Content-Type": "application/octet-stream", "Accept-Ranges": "bytes"}
        rng = self.headers.get("Range")
        m = re.match(r"^\s*bytes=(\d*)-(\d*)\s*$", rng or "")
        if method == "GET" and m and (m.group(1) or m.group(2)):
            if m.group(1):
                start = int(m.group(1))
                if m.group(2):
                    end = min(int(m.group(2)), size - 1)
            else:  # bytes=-N: the last N bytes
                start = max(size - int(m.group(2)), 0)
            if start >= size or start > end:
                self.log(method, path, "416")
                self.reply(416, b"", {"Content-Range": "bytes */%d" % size})
                return
            status = 206
            headers["Content-Range"] = "bytes %d-%d/%d" % (start, end, size)
        length = end - start + 1
        self.log(method, path, str(status))
        self.send_response(status)
        for k, v in headers.items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(length))
        self.end_headers()
        self.sent = True
        if method == "HEAD":
            return
        with open(full, "rb") as f:
            f.seek(start)
            left = length
            while left > 0:
                chunk = f.read(min(65536, left))
                if not chunk:
                    break
                self.wfile.write(chunk)
                left -= len(chunk)


def main():
    global log_file
    os.makedirs(os.path.dirname(LOG), exist_ok=True)
    log_file = open(LOG, "a", encoding="utf-8")
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    server.daemon_threads = True
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
