#!/usr/bin/env python3
"""Stand-in for the central PRITEZO platform server (Platform:BaseUrl), the licence and billing server that
PlatformPaymentClient and PlatformIntegrationService call under /api/v2/platform/.

It refuses every activation and licence key, has no paid subscription for anyone (usage says the trial is used up),
lists the packages and add-ons it holds, keeps subscription requests, support tickets and their messages in memory,
approves no restore, password recovery or ZATCA access, and answers every licence check (create, resource limit,
operation, endpoint, mutation) "not allowed: unpaid". Every answer is the {success, data, message, errorCode} envelope.

Start: python3 stubs/platform_server.py [PORT]   (or PLATFORM_STUB_PORT; default 8080, Platform:BaseUrl's default)
"""
import json, os, re, sys, uuid
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PACKAGES = [{"code": "BASIC", "name": "الباقة الأساسية", "price": 1150}, {"code": "PRO", "name": "الباقة المتقدمة", "price": 2300}]
ADD_ONS = [{"code": "BRANCH", "name": "فرع إضافي", "price": 575}, {"code": "USER", "name": "مستخدم إضافي", "price": 230}]
UNPAID = "لا يوجد اشتراك مدفوع لهذا التثبيت."
requests, tickets = [], {}


def later():
    return (datetime.now(timezone.utc) + timedelta(hours=1)).isoformat()


class Platform(BaseHTTPRequestHandler):
    def answer(self, status, data=None, message=None, code=None):
        body = json.dumps({"success": status < 300 and code is None, "data": data, "message": message, "errorCode": code}, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):  # the API's JsonContent bodies come chunked
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def route(self, method):
        path = self.path.split("?")[0].removeprefix("/api/v2/platform/")
        body = json.loads(self.read_body() or "null")
        ticket = re.fullmatch(r"support-tickets/(\d+)/messages", path)
        if ticket:
            found = tickets.get(int(ticket[1]))
            if found is None:
                return self.answer(404, message="التذكرة غير موجودة.", code="NOT_FOUND")
            if method == "POST":
                found["messages"].append({"message": body["message"], "userName": body.get("userName")})
            return self.answer(200, found)
        match method, path:
            case "GET", "packages": return self.answer(200, PACKAGES)
            case "GET", "add-ons": return self.answer(200, ADD_ONS)
            case "GET", "subscription": return self.answer(200, message=UNPAID, code="PLATFORM_SUBSCRIPTION_NOT_FOUND")
            case "GET", "usage":
                return self.answer(200, {"trialLimit": 0, "trialUsed": 0, "trialRemaining": 0, "trialPercent": 100, "state": "UNPAID", "message": UNPAID})
            case "POST", "license-keys/activation": return self.answer(403, message="مفتاح الترخيص مرفوض.", code="LICENSE_KEY_REJECTED")
            case "POST", "packages/request" | "subscriptions/requests":
                requests.append({"id": len(requests) + 1, "requestType": body["requestType"], "status": "PENDING"})
                return self.answer(200, requests[-1])
            case "GET", "requests": return self.answer(200, requests)
            case "GET", "support-tickets": return self.answer(200, [{"id": t["ticketId"], "subject": t["subject"], "status": t["status"]} for t in tickets.values()])
            case "POST", "support-tickets":
                tickets[len(tickets) + 1] = {"ticketId": len(tickets) + 1, "subject": body["subject"], "status": "OPEN", "messages": []}
                return self.answer(200, {"id": len(tickets), "subject": body["subject"], "status": "OPEN"})
            case "POST", "zatca-access": return self.answer(200, {"id": str(uuid.uuid4()), "status": "PENDING"})
            case "GET", "zatca-access": return self.answer(200, {"status": "PENDING"})
            case "POST", "restore-requests": return self.answer(200, {"requestCode": uuid.uuid4().hex[:8].upper(), "expiresAt": later(), "status": "PENDING"})
            case "POST", "password-recovery/request" | "password-recovery/status":
                return self.answer(200, {"status": "PENDING", "requestId": body["requestId"], "expiresAt": later()})
            case "POST", "company-profile": return self.answer(200)
            case "GET", "catalog-jobs" | "item-cleanup-jobs": return self.answer(200, [])
            case "POST", "authorize": return self.answer(402, {"allowed": False}, UNPAID, "PLATFORM_SUBSCRIPTION_REQUIRED")
        if method == "POST" and re.fullmatch(r"(zatca-access/[^/]+/redeem|restore-requests/[^/]+/authorize|password-recovery/complete)", path):
            return self.answer(403, {"allowed": False}, "لم يوافق الدعم الفني على هذا الطلب.", "NOT_APPROVED")
        self.answer(404, message="المسار غير موجود.", code="NOT_FOUND")

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("PLATFORM_STUB_PORT", "8080"))
    ThreadingHTTPServer(("127.0.0.1", port), Platform).serve_forever()
