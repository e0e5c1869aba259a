"""Stand-in for the law website (qavanin.ir) that QavaninService reads, for use on this machine.

Serves, from the laws in laws.json beside this file, the pages src/Laws/QavaninService.cs fetches,
in the markup its own parsers read:
  /Home/Search           the search form and one page of results, filtered by fText (title words,
                         or title and text when tsearch=true) and the document-type checkboxes
                         (qanonGheyr, qanonMamen, daneshWahdatRoye, nazarMashverati), paged by
                         page and recordCount
  /Laws/PrintPage/?ids=  a law's print page (HostId, div#tree.textBody with one div.textbody per
                         section)
  /Home/GetQanuninfo?ids=  the law's labelled facts and its subject labels
  /Laws/RelatedQanuns?ids= the laws related to it
  /Laws/Guide            the community guide page with its published links
Anything else, or an unknown ids, gets a 404 error page.

Start: python3 stubs/laws-site/server.py PORT [IDLE_SECONDS]
Binds 127.0.0.1 only; with IDLE_SECONDS it stops itself after that long without a request.
Point the program at it with the App.config appSettings key QavaninBaseUrl = http://127.0.0.1:PORT
"""
import html
import json
import math
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "laws.json"), encoding="utf-8"))
LAWS = {law["ids"]: law for law in DATA["laws"]}
# Checkbox field, count label the search summary names and the type shown in a result row.
TYPES = {
    "Law": ("qanonGheyr", "قوانین خدشه وارد نشده", "قانون"),
    "Regulation": ("qanonMamen", "مقررات ماده", "مقرره"),
    "Vote": ("daneshWahdatRoye", "آرا وحدت رویه", "رأی وحدت‌رویه"),
    "Opinion": ("nazarMashverati", "نظریات مشورتی", "نظریه مشورتی"),
}

e = html.escape


def normalize(text):
    return " ".join((text or "").replace("ي", "ی").replace("ى", "ی").replace("ك", "ک").replace("\u200c", " ").split())


def page_of(title, body):
    return ('<!DOCTYPE html><html lang="fa" dir="rtl"><head><meta charset="utf-8"><title>%s</title></head>'
            '<body>%s</body></html>' % (e(title), body))


def search(q):
    text = normalize(q.get("fText", [""])[0])
    in_text = q.get("tsearch", ["false"])[0] == "true"
    types = [key for key, (field, _, _) in TYPES.items() if "true" in q.get(field, [])]
    page = max(1, int(q.get("page", ["1"])[0] or 1))
    size = max(1, int(q.get("recordCount", ["10"])[0] or 10))
    found = []
    for law in DATA["laws"]:
        if types and law["type"] not in types:
            continue
        haystack = normalize(law["title"] + (" " + " ".join(a["text"] for a in law["articles"]) if in_text else ""))
        if all(word in haystack for word in text.split()):
            found.append(law)
    total = len(found)
    last = max(1, math.ceil(total / size)) if total else 0
    label = " و ".join(TYPES[t][1] for t in types) if types else "اسناد"
    body = ('<form action="/Home/Search" method="get"><input type="text" name="fText" id="tittle4" value="%s">'
            '<button type="submit">جست‌وجو</button></form>' % e(q.get("fText", [""])[0]))
    body += '<div class="summary">تعداد %s: %d مورد</div>' % (e(label), total)
    if not found:
        return body + '<div class="empty">سندی با این مشخصات یافت نشد</div>'
    rows = ['<div class="searchresultparent"><div class="searchHeader"><div class="n1">تاریخ تصویب</div>'
            '<div class="n1">مرجع تصویب</div><div class="n33">نوع سند (قانون، مقرره، رأی، نظریه)</div></div>']
    for law in found[(page - 1) * size:page * size]:
        rows.append('<div class="searchRow"><h4 class="n4"><a href="/Laws/ShowLaw?ids=%s">%s</a></h4>'
                    '<div class="n1">%s</div><div class="n1">%s</div><div class="n33">%s</div></div>'
                    % (e(law["ids"]), e(law["title"]), e(law["approveDate"]), e(law["approver"]), TYPES[law["type"]][2]))
    pager = '<div class="pagg"><span>نتایج: مورد 1 تا %d</span> <span>آخرين صفحه: %d</span>' % (total, last)
    if page < last:
        pager += ' <a href="javascript:seachRecordByPage(%d)">صفحه بعد</a>' % (page + 1)
    rows.append(pager + '</div></div>')
    return body + "".join(rows) + "<script>convertPageShow(%d, %d);</script>" % (size, page)


def print_page(law):
    sections = "".join('<div class="textbody" id="%s"><article>%s</article></div>' % (e(a["id"]), e(a["text"]))
                       for a in law["articles"])
    revised = '<p>تاریخ روزآمدسازی: %s</p>' % e(law["revised"]) if law["revised"] else ""
    return ('<script>var HostId = "%s";</script><div id="printMe1"><h1>%s</h1><p>مرجع تصویب: %s - تاریخ تصویب: %s</p>'
            '<div id="tree" class="textBody">%s%s</div></div>'
            % (e(law["hostId"]), e(law["title"]), e(law["approver"]), e(law["approveDate"]), revised, sections))


def info_page(law):
    facts = "".join('<div class="item"><label>%s</label> <i>%s</i></div>' % (e(k), e(v)) for k, v in law["info"].items())
    subjects = "".join('<label class="chosen">%s</label>' % e(s) for s in law["subjects"])
    return '<h2>%s</h2>%s<h3>موضوعات و برچسب‌های سند</h3>%s' % (e(law["title"]), facts, subjects)


def related_page(law):
    items = "".join('<li><a href="/Laws/ShowLaw?ids=%s">%s</a></li>' % (e(i), e(LAWS[i]["title"]))
                    for i in law["related"] if i in LAWS)
    return '<h3>اسناد مرتبط با %s</h3><ul>%s</ul>' % (e(law["title"]), items or "<li>سند مرتبطی ثبت نشده است</li>")


def guide_page():
    links = "".join('<li><a href="%s">%s</a></li>' % (e(g["href"]), e(g["text"])) for g in DATA["guide"])
    return '<h1>راهنمای جامعه کاربران</h1><ul>%s</ul>' % links


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query, keep_blank_values=True)
        path = url.path.rstrip("/").lower()
        law = LAWS.get(q.get("ids", [""])[0])
        pages = {
            "/home/search": lambda: page_of("جست‌وجوی قوانین", search(q)),
            "/laws/guide": lambda: page_of("راهنما", guide_page()),
        }
        if law is not None:
            pages["/laws/printpage"] = lambda: page_of(law["title"], print_page(law))
            pages["/home/getqanuninfo"] = lambda: page_of(law["title"], info_page(law))
            pages["/laws/relatedqanuns"] = lambda: page_of(law["title"], related_page(law))
        status, text = (200, pages[path]()) if path in pages else (404, page_of("Error", "<h1>Error 404</h1><p>صفحه پیدا نشد</p>"))
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


class Server(HTTPServer):
    last_request = time.time()

    def finish_request(self, request, client_address):
        self.last_request = time.time()
        super().finish_request(request, client_address)


def main():
    port = int(sys.argv[1])
    idle = float(sys.argv[2]) if len(sys.argv) > 2 else 0
    server = Server(("127.0.0.1", port), Handler)
    server.timeout = 1
    while not idle or time.time() - server.last_request < idle:
        server.handle_request()
    server.server_close()


if __name__ == "__main__":
    main()
