# Stand-in for the web side that takes in the hourly CSV; not the real server.
# Usage: python3 web.py <AppConfig.xml>. It listens on the loopback port of UploadUrl and, on each
# request, reads the uploaded CSV from the FTP server's UploadDir and logs its file name and rows.
import csv, ftplib, io, ntpath, sys, xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse

root = ET.parse(sys.argv[1]).getroot()
value = lambda path, name="Value": root.find(path).get(name)
ftp_host, ftp_port = value(".//FtpServer", "Host").split(":")
name = ntpath.basename(value(".//CsvPath"))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        data = io.BytesIO()
        with ftplib.FTP() as ftp:
            ftp.connect(ftp_host, int(ftp_port))
            ftp.login(value(".//FtpServer", "User"), value(".//FtpServer", "Pass"))
            ftp.retrbinary("RETR " + value(".//UploadDir") + name, data.write)
        rows = list(csv.reader(io.StringIO(data.getvalue().decode("utf-8-sig"))))
        print(f"received {name}: {len(rows) - 1} rows", flush=True)
        self.send_response(200)
        self.end_headers()


HTTPServer(("127.0.0.1", urlparse(value(".//UploadUrl")).port), Handler).serve_forever()
