"""Stand-in for the Bing API 2.0 search service (xml.aspx, Phonebook source) on 127.0.0.1.
From venues.csv it answers with the rows whose title or category holds every query word and that lie
within RADIUS_KM of Latitude/Longitude, nearest first, as the API's XML SearchResponse.
Usage: python3 server.py [PORT]   (0 takes a free port; the first line printed names it)"""
import csv, math, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.etree import ElementTree as ET

RADIUS_KM = 50
NS = "http://schemas.microsoft.com/LiveSearch/2008/04/XML/"
PB = "{" + NS + "phonebook}"
FIELDS = ["Title", "PhoneNumber", "Address", "City", "StateOrProvince", "PostalCode", "CountryOrRegion",
          "Latitude", "Longitude", "UniqueId", "DisplayUrl", "UserRating"]
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "venues.csv"), newline="") as f:
    VENUES = list(csv.DictReader(f))
ET.register_namespace("", NS + "element")
ET.register_namespace("pb", NS + "phonebook")


def km(lat1, lon1, lat2, lon2):
    p1, p2 = math.radians(lat1), math.radians(lat2)
    h = math.sin((p2 - p1) / 2) ** 2 + math.cos(p1) * math.cos(p2) * math.sin(math.radians(lon2 - lon1) / 2) ** 2
    return 12742 * math.asin(math.sqrt(h))


def search(q):
    words = q.get("Query", [""])[0].lower().split()
    here = float(q["Latitude"][0]), float(q["Longitude"][0])
    found = sorted((km(*here, float(v["Latitude"]), float(v["Longitude"])), i) for i, v in enumerate(VENUES)
                   if all(w in (v["Title"] + " " + v["Category"]).lower() for w in words))
    root = ET.Element("{" + NS + "element}SearchResponse", Version="2.2")
    results = ET.SubElement(ET.SubElement(root, PB + "Phonebook"), PB + "Results")
    for _, i in [f for f in found if f[0] <= RADIUS_KM][:int(q.get("Phonebook.Count", ["10"])[0])]:
        result = ET.SubElement(results, PB + "PhonebookResult")
        for name in FIELDS:
            if VENUES[i][name]:
                ET.SubElement(result, PB + name).text = VENUES[i][name]
    return ET.tostring(root, encoding="utf-8", xml_declaration=True)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)  # also absolute, as the phone's proxy
        if not url.path.endswith("/xml.aspx"):
            return self.send_error(404)
        body = search(parse_qs(url.query))
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8080), Handler)
print("Bing stand-in on http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
