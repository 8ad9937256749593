#!/usr/bin/env python3
# Sustituto de github.com y api.github.com para probar el instalador sin red: un proxy
# HTTP en 127.0.0.1 que solo acepta CONNECT a esos dos hosts, habla TLS con un
# certificado de una CA de usar y tirar y sirve GET desde una carpeta HOST/RUTA.
# Uso: servidor.py CARPETA CERTIFICADO CLAVE FICHERO_DEL_PUERTO
import http.server, json, os, re, ssl, sys

carpeta, certificado, clave, fichero_puerto = sys.argv[1:5]
contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
contexto.load_cert_chain(certificado, clave)


def descargas(repo):
    return os.path.join(carpeta, "github.com", repo, "releases", "download")


def ultima(repo):
    tags = os.listdir(descargas(repo)) if os.path.isdir(descargas(repo)) else []
    return max(tags, key=lambda t: [int(n) for n in re.findall(r"\d+", t)], default=None)


class Proxy(http.server.BaseHTTPRequestHandler):
    host = None

    def log_message(self, formato, *args):
        sys.stderr.write("%s %s\n" % (self.host, formato % args))
        sys.stderr.flush()

    def do_CONNECT(self):
        self.host = self.path.partition(":")[0]
        if self.host not in ("github.com", "api.github.com"):
            return self.send_error(403)
        self.send_response(200)
        self.end_headers()
        self.connection = contexto.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        if self.host is None:
            return self.send_error(403)
        ruta = self.path.split("?")[0]
        api = re.fullmatch(r"/repos/([^/]+/[^/]+)/releases/latest", ruta)
        atajo = re.fullmatch(r"/([^/]+/[^/]+)/releases/latest/download/([^/]+)", ruta)
        tag = ultima((api or atajo)[1]) if api or atajo else None
        if self.host == "api.github.com" and api and tag:
            base = "https://github.com/%s/releases/download/%s/" % (api[1], tag)
            ficheros = sorted(os.listdir(os.path.join(descargas(api[1]), tag)))
            assets = [{"name": f, "browser_download_url": base + f} for f in ficheros]
            return self.responder(200, json.dumps({"tag_name": tag, "assets": assets}).encode())
        if self.host == "github.com" and atajo and tag:
            self.send_response(302)
            self.send_header("Location", "https://github.com/%s/releases/download/%s/%s" % (atajo[1], tag, atajo[2]))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        fichero = os.path.join(carpeta, self.host, ruta.lstrip("/"))
        if not os.path.isfile(fichero):
            return self.send_error(404)
        with open(fichero, "rb") as f:
            self.responder(200, f.read())

    def responder(self, codigo, cuerpo):
        self.send_response(codigo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)


servidor = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
with open(fichero_puerto, "w") as f:
    f.write(str(servidor.server_address[1]))
servidor.serve_forever()
