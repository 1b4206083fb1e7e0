#!/usr/bin/env python3
"""Stand-in for the product's cloud API (the "Workers" backend) that
CloudSyncManager, SyncSetupForm, ProductManagerForm and MainForm talk to.
The real server can't be reached from this machine; this one does the same
work, for running and testing the program here.  Python 3 standard library
only; it listens on 127.0.0.1 only.

    python3 stubs/cloud/server.py --port 8787 --token demo --data /tmp/cloud-data

In the program's 云同步 window: API http://127.0.0.1:8787, Token demo.
--port 0 picks a free port.  The first line on stdout is always
"listening on http://127.0.0.1:PORT".

Every request must carry "Authorization: Bearer <token>", else 401.

    GET    /api/products?limit=L&page=P        one page of products
    POST   /api/products/import                {"products":[...]} stored by code + customer
    DELETE /api/products/{code}/{customer}     remove that product
    GET    /api/products/{code}/{customer}/images      {"images":[file names]}
    GET    /api/products/{code}/{customer}/images/{i}  the i-th photo (image/jpeg)
    POST   /api/history                        {"records":[...]} appended
    GET    /api/history[?date=yyyy-MM-dd]      records whose timestamp starts with date

The client writes "default" in a URL for an empty customer, so here a product
is known by (code, customer or "default"): a product with customer "" and one
with customer "default" are the same product.

Data, kept in the --data folder so it survives a restart:
    <data>/products.json    list of products (the fields the client sends)
    <data>/history.json     list of weighing records
    <data>/images/<code>/<customer>/*.jpg   the photos of a product, put there
        by hand (this API has no upload); customer "default" for an empty
        customer; served in file-name order (.jpg/.jpeg), index 0 first.
        Deleting a product leaves its photos.
"""
import argparse
import json
import math
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

FIELDS = ["code", "name", "spec", "price", "batch", "customer", "team", "op",
          "process", "unitWeight", "qualityRequirement", "packageRequirement",
          "boxSpec", "qtyPerCase", "separatorQty", "layers", "templateName",
          "warehouse", "location", "remark", "tareWeight"]


def cust_key(customer):
    return customer if customer else "default"


class Store:
    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        os.makedirs(os.path.join(folder, "images"), exist_ok=True)
        self.products = self._load("products.json")
        self.history = self._load("history.json")

    def _load(self, name):
        path = os.path.join(self.folder, name)
        if not os.path.exists(path):
            return []
        with open(path, encoding="utf-8") as f:
            return json.load(f)

    def _save(self, name, value):
        with open(os.path.join(self.folder, name), "w", encoding="utf-8") as f:
            json.dump(value, f, ensure_ascii=False, indent=1)

    def page(self, limit, page):
        with self.lock:
            total = len(self.products)
            items = self.products[(page - 1) * limit:page * limit]
        return {"data": items, "pagination": {
            "page": page, "limit": limit, "total": total,
            "totalPages": max(1, math.ceil(total / limit))}}

    def import_products(self, products):
        with self.lock:
            index = {(q["code"], cust_key(q["customer"])): i for i, q in enumerate(self.products)}
            for p in products:
                key = (p["code"], cust_key(p["customer"]))
                if key in index:
                    self.products[index[key]] = p
                else:
                    index[key] = len(self.products)
                    self.products.append(p)
            self._save("products.json", self.products)
            return len(self.products)

    def delete(self, code, customer):
        key = (code, cust_key(customer))
        with self.lock:
            kept = [q for q in self.products if (q["code"], cust_key(q["customer"])) != key]
            removed = len(self.products) - len(kept)
            if removed:
                self.products = kept
                self._save("products.json", self.products)
            return removed

    def add_history(self, records):
        with self.lock:
            self.history.extend(records)
            self._save("history.json", self.history)
            return len(self.history)

    def find_history(self, date):
        with self.lock:
            return [r for r in self.history
                    if not date or str(r.get("timestamp", "")).startswith(date)]

    def photos(self, code, customer):
        d = os.path.join(self.folder, "images", code, cust_key(customer))
        if not os.path.isdir(d):
            return d, []
        names = [n for n in os.listdir(d)
                 if n.lower().endswith((".jpg", ".jpeg")) and os.path.isfile(os.path.join(d, n))]
        return d, sorted(names)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive and "Expect: 100-continue" as HttpWebRequest uses them
    server_version = "SmartLabelCloudStub/1.0"
    timeout = 300                   # longer than the client's 100 s idle keep-alive

    def send_json(self, status, obj):
        self.send_bytes(status, json.dumps(obj, ensure_ascii=False).encode("utf-8"),
                        "application/json; charset=utf-8")

    def send_bytes(self, status, data, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.dispatch()

    def do_POST(self):
        self.dispatch()

    def do_DELETE(self):
        self.dispatch()

    def dispatch(self):
        # the body is read first, so that a refused request leaves the kept-alive connection clean
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.headers.get("Authorization", "") != "Bearer " + self.server.token:
            return self.send_json(401, {"error": "missing or wrong token"})
        url = urlsplit(self.path)
        parts = [unquote(s) for s in url.path.split("/")[1:]]
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            if body:
                body = json.loads(body.decode("utf-8"))
            self.route(parts, query, body)
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            self.send_json(400, {"error": "bad request: %s" % e})

    def route(self, parts, query, body):
        m, store = self.command, self.server.store
        if parts == ["api", "products"] and m == "GET":
            limit = min(max(int(query.get("limit", "100")), 1), 1000)
            page = max(int(query.get("page", "1")), 1)
            return self.send_json(200, store.page(limit, page))
        if parts == ["api", "products", "import"] and m == "POST":
            products = [{f: "" if p.get(f) is None else str(p.get(f)) for f in FIELDS} for p in body["products"]]
            total = store.import_products(products)
            return self.send_json(200, {"imported": len(products), "total": total})
        if parts == ["api", "history"] and m == "POST":
            records = body["records"]
            total = store.add_history(records)
            return self.send_json(200, {"added": len(records), "total": total})
        if parts == ["api", "history"] and m == "GET":
            return self.send_json(200, {"records": store.find_history(query.get("date", ""))})
        if len(parts) in (4, 5, 6) and parts[:2] == ["api", "products"]:
            code, customer = parts[2], parts[3]   # "default" = empty customer, see cust_key
            if len(parts) == 4 and m == "DELETE":
                if store.delete(code, customer) == 0:
                    return self.send_json(404, {"error": "no such product"})
                return self.send_json(200, {"deleted": 1})
            if len(parts) >= 5 and parts[4] == "images" and m == "GET":
                folder, names = store.photos(code, customer)
                if len(parts) == 5:
                    return self.send_json(200, {"images": names})
                i = int(parts[5]) if parts[5].isdigit() else -1
                if not 0 <= i < len(names):
                    return self.send_json(404, {"error": "no such image"})
                with open(os.path.join(folder, names[i]), "rb") as f:
                    return self.send_bytes(200, f.read(), "image/jpeg")
        self.send_json(404, {"error": "not found: %s %s" % (m, self.path)})


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        if not isinstance(sys.exc_info()[1], ConnectionError):   # a client that went away is no error
            super().handle_error(request, client_address)


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the SmartLabelManager cloud API")
    ap.add_argument("--port", type=int, default=8787)
    ap.add_argument("--token", required=True)
    ap.add_argument("--data", required=True, help="folder for products.json, history.json, images/")
    args = ap.parse_args()
    server = Server(("127.0.0.1", args.port), Handler)
    server.token = args.token
    server.store = Store(args.data)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    sys.exit(main())
