#!/usr/bin/env python3
"""Stand-in for the office backend API (the real server cannot be had with this source).

A small working replacement for what the program calls through talrorix.Utils.ApiService:
form POSTs answered with a JSON envelope carrying "status" ("success"/"error") and "message".

    python3 stubs/backend/server.py PORT        # binds 127.0.0.1:PORT

Endpoints (matched on the end of the path, so any base path or query string works):
  get_installers.php         installers manifest from installers.json; each listed file in files/
                             is served at /files/NAME, its download_url and sha256 (AB-CD-.. hex)
                             filled in
  report_app_activity.php    records every report it receives
  get_app_update_info.php    latest version and notes from app_update.json
  login_user.php             plain sign-in: a mobile number (09xxxxxxxxx) gets a session token
  check_login.php            checks the session token (Authorization header, last word)
  api/admin/archive_lease    claims of the signed-in office for this device (form field "hwid");
  api/admin/device_policy      archive_lease also renews the primary device's lease
  api/admin/device_settings  stores a device's view/send settings (hwid, archive_view_remote,
                             archive_sync_send, version must match the stored version)
Each mobile number is its own office: the first device that asks for its claims is the primary,
every other device that asks joins the office (hardware_id_match), with LAN access and view on and no ban.
Subscription is unpaid (no archive access) until set.

Test controls (used by the tests only):
  POST /_stub/subscription   mobile, state ("Active" or anything else)  sets the payment state
  POST /_stub/fail           status, body, count: the next count API requests answer with them
  GET  /_stub/log            every API request received: path, form, authorization
The server exits when its standard input is a pipe and that pipe closes (its parent ended).
"""
import hashlib
import json
import os
import re
import secrets
import stat
import sys
import threading
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = os.path.dirname(os.path.abspath(__file__))
FILES = os.path.join(DATA, "files")

lock = threading.Lock()
log = []            # every API request received
sessions = {}       # token -> mobile
subscriptions = {}  # mobile -> state; missing means unpaid
offices = {}        # mobile -> {"primary": hwid, "heartbeat": time, "devices": {hwid: settings}}
faults = []         # [status, body] answers queued by /_stub/fail


def utc_text(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


def version_tuple(text):
    return tuple(int(part) for part in re.findall(r"\d+", text or ""))


def load_json(name):
    with open(os.path.join(DATA, name), encoding="utf-8") as handle:
        return json.load(handle)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, code, body, content_type="application/json; charset=utf-8"):
        data = body if isinstance(body, bytes) else body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def reply(self, code, **fields):
        self.send(code, json.dumps(fields, ensure_ascii=False))

    def session_mobile(self):
        words = (self.headers.get("Authorization") or "").split()
        with lock:
            return sessions.get(words[-1]) if words else None

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/_stub/log":
            with lock:
                return self.send(200, json.dumps(log, ensure_ascii=False))
        name = os.path.basename(path)
        target = os.path.join(FILES, name)
        if "/files/" in path and name and os.path.isfile(target):
            with open(target, "rb") as handle:
                return self.send(200, handle.read(), "application/octet-stream")
        self.reply(404, status="error", message="not_found")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length).decode("utf-8", "replace")
        form = {key: values[-1] for key, values in parse_qs(raw, keep_blank_values=True).items()}
        path = urlsplit(self.path).path.lstrip("/")
        if path.startswith("_stub/"):
            return self.control(path[6:], form)
        with lock:
            log.append({"path": path, "form": form, "authorization": self.headers.get("Authorization") or ""})
            fault = faults.pop(0) if faults else None
        if fault:
            return self.send(fault[0], fault[1], "text/html; charset=utf-8")
        for suffix, handler in ROUTES:
            if path.endswith(suffix):
                return handler(self, form)
        self.reply(404, status="error", message="not_found")

    def control(self, name, form):
        with lock:
            if name == "subscription":
                subscriptions[form.get("mobile", "")] = form.get("state", "")
            elif name == "fail":
                faults.extend([[int(form.get("status", "503")), form.get("body", "")]] * int(form.get("count", "1")))
            else:
                return self.reply(404, status="error", message="not_found")
        self.reply(200, status="success", message="ok")

    def installers(self, form):
        base = "http://%s/files/" % self.headers.get("Host", "127.0.0.1")
        items = []
        for entry in load_json("installers.json"):
            target = os.path.join(FILES, os.path.basename(entry.get("file_name", "")))
            if not os.path.isfile(target):
                continue
            with open(target, "rb") as handle:
                entry["sha256"] = hashlib.sha256(handle.read()).digest().hex("-").upper()
            entry["download_url"] = base + os.path.basename(target)
            items.append(entry)
        self.reply(200, status="success", message="ok", installers=items)

    def activity(self, form):
        with lock:
            count = sum(1 for item in log if item["path"].endswith("report_app_activity.php"))
        self.reply(200, status="success", message="recorded", id=count)

    def update_info(self, form):
        info = load_json("app_update.json")
        current = next((value for value in form.values() if re.fullmatch(r"\d+(\.\d+)+", value)), "")
        newer = version_tuple(info["latest_version"]) > version_tuple(current)
        self.reply(200, status="success", message="ok", latest_version=info["latest_version"],
                   release_notes=info["release_notes"], update_available=newer)

    def login(self, form):
        mobile = (form.get("mobile") or "").strip()
        if not re.fullmatch(r"09\d{9}", mobile):
            return self.reply(200, status="error", message="invalid_mobile")
        token = secrets.token_hex(24)
        with lock:
            sessions[token] = mobile
        self.reply(200, status="success", message="logged_in", mobile=mobile, session_token=token)

    def check_login(self, form):
        mobile = self.session_mobile()
        if not mobile:
            return self.reply(200, status="error", message="login_required")
        with lock:
            paid = subscriptions.get(mobile) == "Active"
        self.reply(200, status="success", message="logged_in", mobile=mobile, has_sub=paid,
                   subscription_state="Active" if paid else "Unpaid")

    def claims(self, form, lease):
        mobile = self.session_mobile()
        if not mobile:
            return self.reply(200, status="error", message="no_session" if lease else "login_required")
        hwid = form.get("hwid", "")
        now = datetime.now(timezone.utc)
        with lock:
            if subscriptions.get(mobile) != "Active":
                return self.reply(200, status="error", message="subscription_inactive", subscription_state="Unpaid")
            office = offices.setdefault(mobile, {"primary": hwid, "heartbeat": now, "devices": {}})
            primary = office["primary"] == hwid
            office["devices"].setdefault(hwid, {"view": True, "send": primary, "version": 1})
            if lease and primary:
                office["heartbeat"] = now
            devices = [{"office_id": mobile, "hardware_id": key, "View_Enabled": value["view"],
                        "Send_Enabled": value["send"], "version": value["version"]}
                       for key, value in office["devices"].items()]
            device = office["devices"][hwid]
            heartbeat = office["heartbeat"]
        self.reply(200, status="success", message="ok",
                   IsAuthenticated="true", IssuerType="DjangoServer", Source="RemoteServer",
                   AuthenticationMode="AdvancedArchive", MustChangePassword="false",
                   OfficeId=mobile, PersonId=mobile, RoleCode="court_admin" if primary else "viewer",
                   jti=secrets.token_hex(16), PermissionVersion="1", UnitTitle="دفتر " + mobile,
                   iat=utc_text(now), exp=utc_text(now + timedelta(minutes=15)),
                   role="full_admin" if primary else "viewer", admin_role="full_admin" if primary else "viewer",
                   sync_role="primary" if primary else "replica", can_sync=primary,
                   archive_view_remote=device["view"], archive_lease_active=primary,
                   archive_primary_hwid=office["primary"], archive_primary_heartbeat=utc_text(heartbeat),
                   archive_lease_until=utc_text(heartbeat + timedelta(seconds=90)),
                   hardware_id_match=True, lan_access_enabled=True, isBanned=False,
                   authorization_state="Active", subscription_state="Active",
                   token_kind="Session", token_audience="ArchiveLan",
                   session_expires_utc=utc_text(now + timedelta(hours=12)), server_time_utc=utc_text(now),
                   company_id=mobile, person_id=mobile, primary_hwid=office["primary"],
                   is_primary_hwid=primary, devices=devices)

    def device_settings(self, form):
        mobile = self.session_mobile()
        with lock:
            office = offices.get(mobile) if mobile else None
            if office is None or subscriptions.get(mobile) != "Active":
                return self.reply(200, status="error", message="login_required")
            device = office["devices"].get(form.get("hwid", ""))
            if device is None or form.get("hwid") == office["primary"]:
                return self.reply(200, status="error", message="unknown_device")
            if form.get("version") != str(device["version"]):
                return self.reply(200, status="error", message="version_conflict", version=device["version"])
            device.update(view=form.get("archive_view_remote") == "1", send=form.get("archive_sync_send") == "1",
                          version=device["version"] + 1)
            version = device["version"]
        self.reply(200, status="success", message="saved", version=version)


ROUTES = [
    ("get_installers.php", Handler.installers),
    ("report_app_activity.php", Handler.activity),
    ("get_app_update_info.php", Handler.update_info),
    ("login_user.php", Handler.login),
    ("check_login.php", Handler.check_login),
    ("api/admin/archive_lease", lambda self, form: self.claims(form, True)),
    ("api/admin/device_policy", lambda self, form: self.claims(form, False)),
    ("api/admin/device_settings", Handler.device_settings),
]


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.daemon_threads = True
    if stat.S_ISFIFO(os.fstat(0).st_mode):
        threading.Thread(target=lambda: (sys.stdin.read(), server.shutdown()), daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
