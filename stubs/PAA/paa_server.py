#!/usr/bin/env python3
"""Stand-in for the annual activity plan (PAA) service, which can't be had here.

Serves, on 127.0.0.1, the requests that src/Services/InovarPAA/CnnPAA.cs sends, from the
activities stored in a JSON file (PAA_DATA): each activity has IDAtividade, NomeAtividade,
anoLetivo, programa, turmas (class ids), utilizadores (user ids) and lDatas
([{data, inicio, termo}]). When PAA_APP_KEY is set, the RequestAppKey header must match it.

  GET  /api/classactivities/{programa}/{classId}     the class's activities
  GET  /api/performedActivitiesList/{ano}/{iduser}   the user's activities of the year
  POST /api/report                                   a text report of the activities asked for
"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

DATA = os.environ.get("PAA_DATA", os.path.join(os.path.dirname(__file__), "activities.json"))
KEY = os.environ.get("PAA_APP_KEY")


def activities():
    if not os.path.exists(DATA):
        return []
    with open(DATA, encoding="utf-8") as f:
        return json.load(f)


def public(a):
    return {k: a.get(k) for k in ("processo", "anoLetivo", "NomeAtividade", "IDAtividade", "lDatas")}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def allowed(self):
        if KEY and self.headers.get("RequestAppKey") != KEY:
            self.answer(401, {"message": "RequestAppKey inválida"})
            return False
        return True

    def do_GET(self):
        if not self.allowed():
            return
        parts = self.path.strip("/").split("/")
        if len(parts) == 4 and parts[:2] == ["api", "classactivities"]:
            programa, turma = parts[2], int(parts[3])
            found = [public(a) for a in activities() if turma in a.get("turmas", []) and a.get("programa", programa) == programa]
            return self.answer(200, found)
        if len(parts) == 4 and parts[:2] == ["api", "performedActivitiesList"]:
            ano, user = int(parts[2]), int(parts[3])
            found = [public(a) for a in activities() if a.get("anoLetivo") == ano and user in a.get("utilizadores", [])]
            return self.answer(200, found)
        self.answer(404, {"message": "not found"})

    def do_POST(self):
        if self.path.strip("/") != "api/report":
            return self.answer(404, {"message": "not found"})
        if not self.allowed():
            return
        options = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        chosen = [a for a in activities()
                  if a.get("anoLetivo") == options.get("anoLetivo")
                  and (not options.get("idTurma") or options["idTurma"] in a.get("turmas", []))]
        lines = ["Plano anual de atividades %s/%s" % (options.get("anoLetivo"), (options.get("anoLetivo") or 0) + 1)]
        for a in chosen:
            dates = ", ".join(d["data"][:10] for d in a.get("lDatas", []))
            lines.append("%s: %s" % (a["NomeAtividade"], dates))
        self.answer(200, "\n".join(lines).encode("utf-8"), "text/plain; charset=utf-8")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8091
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
