#!/usr/bin/env python3
"""Stand-in for the DravoRio update store (not the real store).

A small local HTTP server that answers the version request of the About window
(GET /api/version/DRAVORIO) with the VersionPublicada JSON read from a file, so
"Check for updates" can be tried without the real store. The file is read on
every request, so editing it changes the answer at once.

    python3 servidor.py [--puerto 8765] [--archivo version.json]
    DRAVORIO_ACTUALIZACIONES=http://127.0.0.1:8765/api/version/DRAVORIO DravoRio

Any other path answers 404, so a wrong address shows "the site answered 404".
"""
import argparse
import http.server
import pathlib

RUTA = "/api/version/DRAVORIO"


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--puerto", type=int, default=8765)
    parser.add_argument("--archivo", default=str(pathlib.Path(__file__).with_name("version.json")))
    args = parser.parse_args()
    archivo = pathlib.Path(args.archivo)

    class Manejador(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path.split("?")[0] != RUTA:
                self.send_error(404)
                return
            cuerpo = archivo.read_bytes()
            self.send_response(200)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(cuerpo)))
            self.end_headers()
            self.wfile.write(cuerpo)

    servidor = http.server.ThreadingHTTPServer(("127.0.0.1", args.puerto), Manejador)
    print(f"http://127.0.0.1:{servidor.server_port}{RUTA} -> {archivo}", flush=True)
    servidor.serve_forever()


if __name__ == "__main__":
    main()
