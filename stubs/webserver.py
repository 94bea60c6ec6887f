#!/usr/bin/env python3
"""Stands in for the maker's web server on 127.0.0.1:8088.

POST /db_connector/ with form fields query0..queryN runs each query on the MariaDB database
`melmeren`, with the values of its ? placeholders from the field paramsN (a JSON array) when
there is one: a query that returns rows answers a JSON array of row objects (column names as keys,
dates as "YYYY-MM-DD HH:MM:SS"), any other answers its affected row count as plain text (several
queries: their sum; an UPDATE counts the rows it matched). GET is served from the www/ folder
beside this script (port_test/portCheck.html, the sample panel, speedster and web pages).
"""
import datetime
import decimal
import json
import os
import urllib.parse
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

import pymysql

DB = dict(unix_socket="/run/mysqld/mysqld.sock", user="melmeren", password="melmeren", database="melmeren",
          charset="utf8mb4", autocommit=True, client_flag=pymysql.constants.CLIENT.FOUND_ROWS)


def jsonValue(value):
    if isinstance(value, datetime.datetime):
        return value.strftime("%Y-%m-%d %H:%M:%S")
    if isinstance(value, datetime.date):
        return value.strftime("%Y-%m-%d")
    if isinstance(value, decimal.Decimal):
        return int(value) if value == int(value) else float(value)
    if isinstance(value, bytes):
        return value.decode("utf-8", "replace")
    return str(value)


class Handler(SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keeps the connection open as Mono's HttpClient expects

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True)
        if self.path.rstrip("/") != "/db_connector":
            self.send_error(404)
            return
        rows, count = None, 0
        try:
            with pymysql.connect(**DB) as conn, conn.cursor(pymysql.cursors.DictCursor) as cur:
                i = 0
                while "query%d" % i in form:
                    if "params%d" % i in form:
                        query = form["query%d" % i][0].replace("%", "%%").replace("?", "%s")
                        cur.execute(query, json.loads(form["params%d" % i][0]))
                    else:
                        cur.execute(form["query%d" % i][0])
                    if cur.description:
                        rows = cur.fetchall()
                    else:
                        count += cur.rowcount
                    i += 1
            body = json.dumps(rows, default=jsonValue) if rows is not None else str(count)
            self.answer(200, body)
        except pymysql.MySQLError as e:
            self.answer(500, str(e))

    def answer(self, code, body):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    www = os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
    ThreadingHTTPServer(("127.0.0.1", 8088), partial(Handler, directory=www)).serve_forever()
