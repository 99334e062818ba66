#!/usr/bin/env python3
"""Stand-in for the news service that the program talks to (../../../shared/PROTOCOL.md).

A small working server on 127.0.0.1: it checks logon and password, hands out and remembers
activations per client number, keeps subscriptions, turns subscriptions and latest-issue orders
into messages per activation, forgets a message when the client deletes it, and serves the issue
files, which it zips from data/ (layout.xml and page images of each issue) when it starts.

    python3 server.py [--port N] [--state FILE] [--required-version X.Y.Z]

It prints "listening on http://127.0.0.1:PORT/" once it is ready. Port 0 (the default) takes a
free one. With --state its accounts' activations, subscriptions and messages are kept in FILE.
Titles of data/service.xml whose issues are marked later='1' are published one at a time by
GET /publish?cid=CID, which makes the issue a message for every activation subscribed to it.
"""
import argparse, base64, io, json, os, re, sys, threading, uuid, zipfile
import xml.etree.ElementTree as ET
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs
from xml.sax.saxutils import escape, quoteattr

HERE = os.path.dirname(os.path.abspath(__file__))
APP_KEY = "{CLIENT-APP-KEY}"


class Service:
    def __init__(self, data_dir, state_file, required_version):
        root = ET.parse(os.path.join(data_dir, "service.xml")).getroot()
        self.name = root.get("name")
        self.required_version = required_version or root.get("required-version")
        self.accounts = {a.get("logon"): a.get("password") for a in root.findall("account")}
        self.titles = []      # cid, title, country, language, issues (published first), later ones
        self.files = {}       # file name -> zip bytes
        for t in root.findall("title"):
            title = {"cid": t.get("cid"), "title": t.get("title"), "country": t.get("country"),
                     "language": t.get("language"), "issues": [], "later": []}
            for i in t.findall("issue"):
                issue = self.make_issue(os.path.join(data_dir, i.get("dir")))
                title["later" if i.get("later") == "1" else "issues"].append(issue)
            self.titles.append(title)
        self.lock = threading.Lock()
        self.state_file = state_file
        self.state = {"activations": {}, "next_message": 1}
        if state_file and os.path.exists(state_file):
            with open(state_file) as f:
                self.state = json.load(f)

    def make_issue(self, folder):
        """Zips layout.xml and every file beside it; returns the issue's id and file name."""
        layout = ET.parse(os.path.join(folder, "layout.xml")).getroot()
        d, m, y = layout.get("date").split("/")
        issue_id = "%s%s%s%s000000%04d1001" % (layout.get("CID"), y, m, d, int(layout.get("version")))
        name = "%s-%s%s%s.npf" % (layout.get("CID"), y, m, d)
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
            for top, _, files in os.walk(folder):
                for f in sorted(files):
                    path = os.path.join(top, f)
                    z.write(path, os.path.relpath(path, folder).replace(os.sep, "/"))
        self.files[name] = buf.getvalue()
        return {"id": issue_id, "file": name}

    def save(self):
        if self.state_file:
            with open(self.state_file, "w") as f:
                json.dump(self.state, f)

    def title(self, cid):
        for t in self.titles:
            if t["cid"] == cid:
                return t
        return None

    def add_message(self, activation, title, issue):
        activation["messages"].append({"id": self.state["next_message"], "cid": title["cid"], "issue": issue})
        self.state["next_message"] += 1

    def publish(self, cid):
        t = self.title(cid)
        if t is None or not t["later"]:
            return False
        with self.lock:
            issue = t["later"].pop(0)
            t["issues"].append(issue)
            for a in self.state["activations"].values():
                if a["active"] and cid in a["subscriptions"]:
                    self.add_message(a, t, issue)
            self.save()
        return True

    def handle(self, body, base_url):
        """Answers one request document with the reply's inner XML."""
        try:
            nd = ET.fromstring(body)
            request = nd.find("request")
            auth = request.find("authentication")
        except (ET.ParseError, AttributeError):
            return "<error-code>1</error-code>"
        if auth is None:
            return "<error-code>2</error-code>"
        kind = request.get("type")
        client = auth.findtext("client-number", "").strip()
        with self.lock:
            if kind == "authorize":
                return self.authorize(auth, client, base_url)
            activation = self.state["activations"].get(auth.findtext("activation-number", "").strip())
            if activation is None or not activation["active"]:
                return "<error-code>203</error-code>"
            if activation["client"] != client:
                return "<error-code>204</error-code>"
            handler = getattr(self, "do_" + (kind or "").replace("-", "_"), None)
            if handler is None:
                return "<error-code>101</error-code>"
            reply = handler(activation, request, base_url)
            self.save()
            return reply

    def authorize(self, auth, client, base_url):
        logon = auth.findtext("logon", "").strip()
        password = auth.findtext("password", "").strip()
        computer = auth.findtext("computer-name", "").strip()
        if not logon or not password:
            return "<error-code>400</error-code>"
        if self.accounts.get(logon) != password:
            return "<error-code>401</error-code>"
        for a in self.state["activations"].values():
            if a["active"] and a["logon"] == logon and a["computer"] == computer:
                return "<error-code>200</error-code>"
        number = uuid.uuid4().hex.upper()
        self.state["activations"][number] = {"client": client, "logon": logon, "computer": computer,
                                             "active": True, "subscriptions": [], "messages": []}
        self.save()
        return ("<error-code>0</error-code><response><activation-number>%s</activation-number>"
                "<name>%s</name><url>%s</url></response>" % (number, escape(self.name), escape(base_url)))

    def do_deauthorize(self, activation, request, base_url):
        activation["active"] = False
        return "<error-code>0</error-code>"

    def do_get_messages(self, activation, request, base_url):
        out = []
        for m in activation["messages"]:
            t = self.title(m["cid"])
            out.append("<message type='newspaper' id='%d'><issue-id>%s</issue-id><title>%s</title>"
                       "<country>%s</country><language>%s</language>"
                       "<get-license-url>%sissues/%s</get-license-url></message>"
                       % (m["id"], m["issue"]["id"], escape(t["title"]), escape(t["country"]),
                          escape(t["language"]), base_url + "/", m["issue"]["file"]))
        return ("<error-code>0</error-code><versions><required-version>%s</required-version></versions>"
                "<response>%s</response>" % (self.required_version, "".join(out)))

    def do_delete_messages(self, activation, request, base_url):
        ids = set(int(m.get("id")) for m in request.findall("message"))
        activation["messages"] = [m for m in activation["messages"] if m["id"] not in ids]
        return "<response><error-code>0</error-code></response>"

    def do_get_titles(self, activation, request, base_url):
        return "<error-code>0</error-code><response>%s</response>" % "".join(
            "<newspaper cid=%s title=%s country=%s subscribed='%d'/>"
            % (quoteattr(t["cid"]), quoteattr(t["title"]), quoteattr(t["country"]),
               t["cid"] in activation["subscriptions"]) for t in self.titles)

    def do_change_subscription(self, activation, request, base_url):
        for n in request.findall("newspaper"):
            t = self.title(n.get("cid"))
            if t is None:
                return "<response><error-code>2</error-code></response>"
            subs = activation["subscriptions"]
            if n.get("action") == "subscribe" and t["cid"] not in subs:
                subs.append(t["cid"])
            elif n.get("action") == "unsubscribe" and t["cid"] in subs:
                subs.remove(t["cid"])
            if n.get("send-latest-issue") == "1" and t["issues"]:
                self.add_message(activation, t, t["issues"][-1])
        return "<response><error-code>0</error-code></response>"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def base_url(self):
        return "http://127.0.0.1:%d" % self.server.server_address[1]

    def reply(self, code, body, headers=()):
        self.send_response(code)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        inner = self.server.service.handle(body, self.base_url())
        self.reply(200, ("<?xml version='1.0' encoding='utf-8'?><nd version='1.0'>%s</nd>" % inner).encode("utf-8"),
                   [("Content-Type", "text/xml; charset=utf-8")])

    def issue_file(self):
        """The requested issue's bytes for a known logon, or None after answering an error."""
        service = self.server.service
        auth = self.headers.get("Authorization", "")
        try:
            user, key = base64.b64decode(auth.split(" ", 1)[1]).decode("ascii").split(":", 1)
        except (IndexError, ValueError):
            user, key = None, None
        if user not in service.accounts or key != APP_KEY:
            self.reply(401, b"", [("WWW-Authenticate", "Basic")])
            return None
        data = service.files.get(urlparse(self.path).path[len("/issues/"):])
        if data is None:
            self.reply(404, b"")
        return data

    def do_HEAD(self):
        if self.path.startswith("/issues/"):
            data = self.issue_file()
            if data is not None:
                self.send_response(200)
                self.send_header("Content-Length", str(len(data)))
                self.end_headers()
        else:
            self.reply(404, b"")

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/publish":
            ok = self.server.service.publish(parse_qs(url.query).get("cid", [""])[0])
            self.reply(200 if ok else 404, b"published" if ok else b"nothing to publish")
            return
        if not url.path.startswith("/issues/"):
            self.reply(404, b"")
            return
        data = self.issue_file()
        if data is None:
            return
        m = re.match(r"bytes=(\d+)-$", self.headers.get("Range", ""))
        if m and int(m.group(1)) < len(data):
            start = int(m.group(1))
            self.reply(206, data[start:], [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data))),
                                           ("Content-Type", "application/octet-stream")])
        else:
            self.reply(200, data, [("Content-Type", "application/octet-stream")])

    def log_message(self, fmt, *args):
        sys.stderr.write("newsservice: " + fmt % args + "\n")


def main():
    p = argparse.ArgumentParser(description="Stand-in for the news service.")
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--data", default=os.path.join(HERE, "data"))
    p.add_argument("--state")
    p.add_argument("--required-version")
    a = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.service = Service(a.data, a.state, a.required_version)
    print("listening on http://127.0.0.1:%d/" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
