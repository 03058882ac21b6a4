#!/usr/bin/env python3
"""Stand-in for the exam server that ServerDal talks to; the real one can't be had here.

Usage: python3 exam_server.py PORT
Listens on 127.0.0.1:PORT. Its starting data (projects, subjects, students and the exam codes
that marking flagged) is exam_server.json beside this file; what the stations send stays in
memory for the life of the process. GET takes ?json=<JSON> and answers JSON (gzip when asked);
POST takes a JSON body and answers plain text.
"""
import base64
import gzip
import json
import os
import sqlite3
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "exam_server.json"), encoding="utf-8") as f:
    DATA = json.load(f)

SUBJECT_COLUMNS = ["id", "subject", "SubjectType", "Count", "Size", "Path", "BoardWidthOffset", "BoardHeightOffset",
                   "PointLocateMinGray", "PointSearchMinSquareRatio", "PointSearchMaxSquareRatio", "PicLocateMinGray",
                   "PicLocateMinMatch", "RegThresholdValue", "RegRatio", "SingleMaxDiff", "MultiMaxDiff",
                   "PaperSizeZoomRatio", "objCnt", "subCnt"]

# Per subject id: settings, and per exam code the papers, losses, images and object names received;
# answers; backed-up rows per station.
STATE = {}
LOCK = threading.Lock()


def state(p):
    return STATE.setdefault(p["SubjectId"], {"settings": None, "objective": {}, "loss": {}, "subjective": {},
                                             "images": {}, "oss": {}, "answers": [], "backup": {}})


def field(row, name):
    """A row's value by column name in any case, as a DataTable finds it."""
    return next((v for k, v in row.items() if k.lower() == name.lower()), None)


def subject(p):
    return next((s for s in DATA["subjects"] if s["id"] == p["SubjectId"]), None)


def store(p, key, rows):
    for row in rows:
        state(p)[key][str(field(row, "examCode"))] = row
    return len(rows)


def get_project(p):
    return [x for x in DATA["projects"] if x["Id"] == p["ProjectId"]]


def get_subject(p):
    s = subject(p)
    if s is None:
        return []
    row = {c: s[c] for c in SUBJECT_COLUMNS}
    row["Context"] = json.dumps(s["Context"], ensure_ascii=False)
    row["Image"] = base64.b64encode(s["ImageText"].encode("utf-8")).decode("ascii")
    return [row]


def get_student(p):
    return [{k: v for k, v in x.items() if k != "ProjectId"} for x in DATA["students"] if x["ProjectId"] == p["ProjectId"]]


def post_subject(p):
    s = subject(p)
    if s is None:
        return -1
    obj = [str(r["题号"]) for r in p["ObjSetting"] if r["AB卷"] == "A"]
    sub = [str(r["题号"]) for r in p["SubSetting"] if r["AB卷"] == "A"]
    if len(obj) != s["objCnt"]:
        return -2
    if len(sub) != s["subCnt"]:
        return -3
    if sorted(obj) != sorted(str(x) for x in s["objQuestions"]):
        return -4
    if sorted(sub) != sorted(str(x) for x in s["subQuestions"]):
        return -5
    state(p)["settings"] = {k: p[k] for k in ("FileName", "ObjSetting", "SubSetting", "ShadowValue")}
    return 1


def post_subjective(p):
    for code, files in json.loads(p["Pics"]).items():
        state(p)["images"].setdefault(code, {}).update(files)
    return store(p, "subjective", p["Objective"])


def post_subjective_oss(p):
    for code, names in p["FilePath"].items():
        state(p)["oss"][code] = names
    return store(p, "subjective", p["Objective"])


def post_answer(p):
    state(p)["answers"] = p["Answer"]
    return len(p["Answer"])


def post_client_data(p):
    rows, pictures = p["DataClient"], p["Pictures"]
    state(p)["backup"][p["SchoolAdmin"]] = rows
    for row in rows:
        for path in str(field(row, "savePath")).replace("\\\\", "\\").split(";"):
            if path in pictures:
                name = path.replace("/", "\\").split("\\")[-1]
                state(p)["images"].setdefault(str(field(row, "examCode")), {})[name] = pictures[path]
    return len(rows)


def get_client_data(p):
    return state(p)["backup"].get(p["SchoolAdmin"], [])


def backed_up(p):
    return [row for rows in state(p)["backup"].values() for row in rows]


def post_check(p):
    rows = backed_up(p)
    columns = list(dict.fromkeys(k for row in rows for k in row))
    if not columns:
        return "[]"
    db = sqlite3.connect(":memory:")
    db.row_factory = sqlite3.Row
    db.execute("CREATE TABLE data (%s)" % ",".join('"%s"' % c for c in columns))
    db.executemany("INSERT INTO data VALUES (%s)" % ",".join("?" * len(columns)),
                   [[row.get(c) for c in columns] for row in rows])
    return json.dumps([dict(r) for r in db.execute("SELECT * FROM data WHERE " + p["Where"])], ensure_ascii=False)


def error_rows(p):
    backup = {str(field(row, "examCode")): row for row in backed_up(p)}
    rows = []
    for code in DATA["flagged"].get(str(p["SubjectId"]), []):
        row = {"examCode": code}
        row.update({k: v for k, v in backup.get(code, {}).items() if k.lower() != "examcode"})
        rows.append(row)
    return rows or None


def post_error(p):
    rows = error_rows(p)
    return "" if rows is None else json.dumps(rows, ensure_ascii=False)


def get_img(p):
    return state(p)["images"].get(p["ExamCode"], {})


def get_img_oss(p):
    return {name: name for name in state(p)["oss"].get(p["ExamCode"], [])}


GET = {"Project": get_project, "Subject": get_subject, "Student": get_student, "ClientData": get_client_data,
       "Error": error_rows, "Img": get_img, "ImgOSS": get_img_oss}
POST = {"Subject": post_subject, "Objective": lambda p: store(p, "objective", p["Objective"]),
        "Loss": lambda p: store(p, "loss", p["Objective"]), "Subjective": post_subjective,
        "SubjectiveOSS": post_subjective_oss, "SaveAnswer": post_answer, "ClientData": post_client_data,
        "Check": post_check, "Error": post_error}


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, content_type, compress=False):
        body = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        if compress:
            body = gzip.compress(body)
            self.send_header("Content-Encoding", "gzip")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def run(self, controllers, parameter):
        """Calls the controller that the path names last; False when none answered."""
        url = urlsplit(self.path)
        handler = controllers.get(url.path.rstrip("/").split("/")[-1])
        if handler is None:
            self.send_error(404)
            return False, None
        try:
            with LOCK:
                return True, handler(json.loads(parameter(url)))
        except Exception as e:
            sys.stderr.write(repr(e) + "\n")
            self.send_error(500, type(e).__name__)
            return False, None

    def do_GET(self):
        # The caller escapes the JSON with Uri.EscapeDataString, which writes '+' as %2B, so
        # unquote, not unquote_plus: a '+' left bare is kept as a plus sign.
        found, result = self.run(GET, lambda url: unquote(url.query.partition("json=")[2]))
        if found:
            body = "" if result is None else json.dumps(result, ensure_ascii=False)
            self.answer(body, "application/json", "gzip" in self.headers.get("Accept-Encoding", ""))

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        found, result = self.run(POST, lambda url: body)
        if found:
            self.answer(str(result), "text/plain")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
