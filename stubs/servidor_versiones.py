#!/usr/bin/env python3
# Stand-in for the program's update server: serves the description of the newest
# version (/version.xml) and its installer, only on localhost.
import argparse
import hashlib
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

AQUI = os.path.dirname(os.path.abspath(__file__))

p = argparse.ArgumentParser(description="Servidor de versiones de prueba.")
p.add_argument("--version", default="0.4.3")
p.add_argument("--minima", default="0.4.0")
p.add_argument("--notas", default="")
p.add_argument("--puerto", type=int, default=8765)
p.add_argument("--instalador", default=os.path.join(AQUI, "Instalador", "bin", "Debug", "net48", "Instalador.exe"))
a = p.parse_args()

with open(a.instalador, "rb") as f:
    datos = f.read()
nombre = os.path.basename(a.instalador)
descripcion = (
    '<?xml version="1.0" encoding="utf-8"?>\n'
    "<actualizacion>\n"
    "  <version>%s</version>\n"
    "  <minima>%s</minima>\n"
    "  <notas>%s</notas>\n"
    '  <instalador sha256="%s">http://localhost:%d/%s</instalador>\n'
    "</actualizacion>\n"
    % (escape(a.version), escape(a.minima), escape(a.notas),
       hashlib.sha256(datos).hexdigest(), a.puerto, escape(nombre))
).encode("utf-8")


class Peticion(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/version.xml":
            self.responder(descripcion, "application/xml; charset=utf-8")
        elif self.path == "/" + nombre:
            self.responder(datos, "application/octet-stream")
        else:
            self.send_error(404)

    def responder(self, cuerpo, tipo):
        self.send_response(200)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)


servidor = ThreadingHTTPServer(("localhost", a.puerto), Peticion)
print("Servidor de versiones en http://localhost:%d/version.xml (versión %s, mínima %s, instalador %s)"
      % (a.puerto, a.version, a.minima, a.instalador), flush=True)
servidor.serve_forever()
