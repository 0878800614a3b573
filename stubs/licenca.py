#!/usr/bin/env python3
# Substituto LOCAL do servidor de licenças do EvvoTro DocMark, para desenvolvimento e testes.
# NÃO é o servidor real e NUNCA emite licença: toda ativação, validação e desativação é recusada
# (HTTP 403, {"ok": false, "erro": {"codigo": ..., "mensagem": ...}}), como Licenca.Post lê.
# Só biblioteca padrão; escuta em 127.0.0.1.
#   python3 stubs/licenca.py [PORTA]        (ou LICENCA_PORTA; padrão 8787)
#   DOCMARK_ATIVACAO_URL=http://127.0.0.1:8787/ativacao/public   (no programa)
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

AVISO = "servidor local de testes: nenhuma licença é emitida"

# rota -> (código que Licenca.cs trata, mensagem)
RECUSAS = {
    "ativar": ("chave_inexistente",
               f"Esta chave não está cadastrada no servidor de licenças ({AVISO})."),
    "validar": ("chave_inexistente",
                f"Esta chave não está cadastrada no servidor de licenças ({AVISO})."),
    "desativar": ("nao_ativada",
                  f"Este computador não está ativado para esta chave ({AVISO})."),
}
PREFIXOS = ("/ativacao/public/api/v1/", "/api/v1/")


def rota(caminho):
    caminho = caminho.split("?", 1)[0].rstrip("/")
    for p in PREFIXOS:
        if caminho.startswith(p) and caminho[len(p):] in RECUSAS:
            return caminho[len(p):]
    return None


class Handler(BaseHTTPRequestHandler):
    server_version = "LicencaLocal/1"

    def responder(self, status, corpo):
        dados = json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def do_POST(self):
        tamanho = int(self.headers.get("Content-Length") or 0)
        bruto = self.rfile.read(tamanho) if tamanho > 0 else b""
        r = rota(self.path)
        if r is None:
            return self.responder(404, {"ok": False, "erro": {
                "codigo": "rota_inexistente", "mensagem": "Rota inexistente: " + self.path}})
        try:  # o corpo só serve para o log; a resposta é sempre a recusa da rota
            chave = json.loads(bruto or b"{}").get("chave", "?")
        except (ValueError, AttributeError):
            chave = "?"
        codigo, mensagem = RECUSAS[r]
        self.log_message("%s recusado (%s) chave=%s", r, codigo, chave)
        self.responder(403, {"ok": False, "erro": {"codigo": codigo, "mensagem": mensagem}})

    def do_GET(self):
        self.responder(405, {"ok": False, "erro": {
            "codigo": "metodo_invalido", "mensagem": "Use POST."}})


def main():
    porta = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("LICENCA_PORTA") or 8787)
    srv = ThreadingHTTPServer(("127.0.0.1", porta), Handler)
    print(f"Servidor de licenças LOCAL (recusa tudo) em http://127.0.0.1:{porta}/ativacao/public", flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
