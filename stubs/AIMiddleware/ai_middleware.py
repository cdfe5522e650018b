#!/usr/bin/env python3
"""Stand-in for the AI middleware (AIMiddleware:BaseUrl), which can't be had here. No model:
its answers are computed from the request, in the format AgentLoop and ResponseParser read.

  POST /api/v1/subkeys            X-API-Key: the school's access key; {name, expiresInDays}
                                  -> {key, name, expiresAt}, a user's key for the chat
  POST /api/v1/chat/completions   X-API-Key: a key issued above; {messages, tools, modelId}
    first turn (last message from the user): asks for the tool the message names - a message
    "query_data <arguments>" (or search_entity) with those arguments as written, search_entity
    for "procura <nome>", else query_data over the entity its words name (notas/avaliações,
    faltas, ocorrências, resumo, else alunos), with a "turma <nome>" filter, nota_positiva = false
    for "negativas" and a limit for "top <n>";
    last turn (last message a tool's result): a table of the result's rows, or its error as text.
"""
import json, re, sys, uuid
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

subkeys = {}


def primeiro_turno(mensagem):
    m = mensagem.lower()
    literal = re.match(r"\s*(query_data|search_entity)\s+(.+)", mensagem, re.S)
    if literal:
        return literal.group(1), literal.group(2).strip()
    procura = re.search(r"procura\s+(.+)", mensagem, re.I)
    if procura:
        return "search_entity", {"entity": "alunos", "term": procura.group(1).strip(" ?.")}
    entidade = ("avaliacoes" if re.search(r"nota|avalia|negativ", m) else "faltas" if "falta" in m
                else "ocorrencias" if re.search(r"ocorr|comportamento", m) else "resumo" if "resumo" in m else "alunos")
    args = {"entity": entidade, "filters": []}
    turma = re.search(r"turma\s+([\wºª.-]+)", mensagem, re.I)
    if turma and entidade != "resumo":
        args["filters"].append({"field": "turma", "operator": "igual", "value": turma.group(1)})
    if entidade == "resumo":
        args["filters"].append({"field": "dimensao", "operator": "igual", "value": "turma"})
    if "negativ" in m:
        args["filters"].append({"field": "nota_positiva", "operator": "igual", "value": False})
    top = re.search(r"top\s+(\d+)", m)
    if top:
        args["limit"] = int(top.group(1))
    return "query_data", args


def ultimo_turno(resultado):
    try:
        dados = json.loads(resultado)
    except ValueError:
        return {"tipo": "Texto", "textoResposta": resultado[:500]}
    if isinstance(dados, dict) and dados.get("error"):
        detalhe = "; ".join(d.get("message", "") for d in dados.get("details", []) if isinstance(d, dict))
        return {"tipo": "Texto", "textoResposta": "Não foi possível responder: %s %s" % (dados["error"], detalhe)}
    linhas = dados.get("rows") or dados.get("data") or dados.get("matches") or []
    chaves = list(linhas[0].keys()) if linhas else []
    return {"tipo": "Tabela", "textoResposta": "%d resultado(s)." % len(linhas), "tipoExportacao": "geral",
            "dadosTabela": {"titulo": "Resultado", "totalLinhas": len(linhas),
                            "colunas": [{"chave": c, "nome": c} for c in chaves],
                            "linhas": [{k: "" if v is None else str(v) for k, v in l.items()} for l in linhas]}}


class Handler(BaseHTTPRequestHandler):
    # HTTP/1.1, as the program's client expects (each answer carries its Content-Length).
    protocol_version = "HTTP/1.1"

    def responde(self, codigo, corpo):
        dados = json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def do_POST(self):
        pedido = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        chave = self.headers.get("X-API-Key", "")
        if self.path.rstrip("/") == "/api/v1/subkeys":
            if not chave:
                return self.responde(401, {"error": "access key em falta"})
            nova = "sk-" + uuid.uuid4().hex
            expira = datetime.now() + timedelta(days=pedido.get("expiresInDays") or 30)
            subkeys[nova] = expira
            return self.responde(200, {"key": nova, "name": pedido.get("name"), "expiresAt": expira.isoformat()})
        if self.path.rstrip("/") == "/api/v1/chat/completions":
            if subkeys.get(chave, datetime.min) < datetime.now():
                return self.responde(401, {"error": "chave inválida"})
            mensagens = pedido.get("messages", [])
            tools = {t.get("function", {}).get("name") for t in pedido.get("tools", [])}
            uso = {"modelId": pedido.get("modelId") or "stand-in", "promptTokens": len(json.dumps(mensagens)) // 4}
            ultima = mensagens[-1] if mensagens else {}
            if ultima.get("role") == "tool":
                conteudo = json.dumps(ultimo_turno(ultima.get("content") or ""), ensure_ascii=False)
                return self.responde(200, dict(uso, finishReason="stop", content=conteudo, completionTokens=len(conteudo) // 4))
            nome, args = primeiro_turno(str(ultima.get("content", "")))
            if nome not in tools:
                return self.responde(200, dict(uso, finishReason="stop", completionTokens=1,
                                               content=json.dumps({"tipo": "Erro", "erro": "Ferramenta %s não disponível." % nome})))
            chamada = {"id": "call_" + uuid.uuid4().hex[:8], "type": "function",
                       "function": {"name": nome, "arguments": args if isinstance(args, str) else json.dumps(args, ensure_ascii=False)}}
            return self.responde(200, dict(uso, finishReason="tool_calls", content="", toolCalls=[chamada], completionTokens=20))
        self.responde(404, {"error": "rota desconhecida"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8090), Handler).serve_forever()
