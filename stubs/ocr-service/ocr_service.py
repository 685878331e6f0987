#!/usr/bin/env python3
# Stands in for the OCR service that OcrHttpEngine calls (POST {Ocr:BaseUrl}/extract): reads the
# uploaded image with the tesseract CLI (Arabic + English) and answers its fields and raw text.
"""Usage: ocr_service.py [--port N]   (or OCR_SERVICE_PORT; default 5090; OCR_LANGS, default ara+eng)

POST /extract, multipart form: "image" (the file), "profile" ("PatientId", "ApprovalDoc").
200 {"fields": {...}, "rawText": "..."}; 400/422 {"error": "..."} when the request or the image
cannot be read or no text is found.
"""
import argparse
import email.parser
import email.policy
import json
import os
import re
import subprocess
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LANGS = os.environ.get("OCR_LANGS", "ara+eng")
# Arabic-Indic and extended Arabic-Indic digits read as ASCII digits.
DIGITS = str.maketrans("٠١٢٣٤٥٦٧٨٩۰۱۲۳۴۵۶۷۸۹", "01234567890123456789")
NAME_LABEL = re.compile(r"^\s*(name|الاسم|الإسم)\s*[:：]?\s*", re.IGNORECASE)
NAME_LINE = re.compile(r"[^\W\d_]{2,}(?:[ '\-][^\W\d_]+){1,}")


class RequestError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def read_form(content_type, body):
    if not content_type or "multipart/form-data" not in content_type:
        raise RequestError(400, "Expected a multipart/form-data body.")
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + content_type.encode() + b"\r\n\r\n" + body)
    form = {}
    for part in message.iter_parts():
        name = part.get_param("name", header="content-disposition")
        if name:
            form[name] = part.get_payload(decode=True) or b""
    return form


def recognize(image):
    with tempfile.NamedTemporaryFile(suffix=".img") as file:
        file.write(image)
        file.flush()
        run = subprocess.run(["tesseract", file.name, "stdout", "-l", LANGS],
                             capture_output=True, timeout=60)
    if run.returncode != 0:
        detail = run.stderr.decode("utf-8", "replace").strip().splitlines()
        raise RequestError(422, "The image could not be read" + (": " + detail[-1] if detail else "."))
    text = run.stdout.decode("utf-8", "replace").strip()
    if not text:
        raise RequestError(422, "No text was found in the image.")
    return text


def patient_id_fields(text):
    fields = {}
    lines = [line.strip() for line in text.translate(DIGITS).splitlines() if line.strip()]
    for line in lines:
        # OCR may split a long number with spaces; a national ID is 14 digits.
        match = re.search(r"(?<!\d)\d{14}(?!\d)", re.sub(r"(?<=\d)\s+(?=\d)", "", line))
        if match:
            fields["nationalId"] = match.group(0)
            break
    for line in lines:
        candidate = " ".join(NAME_LABEL.sub("", line).split())
        if NAME_LINE.fullmatch(candidate):
            fields["name"] = candidate
            break
    return fields


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path.rstrip("/") != "/extract":
            return self.answer(404, {"error": "Unknown path " + self.path})
        try:
            body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            form = read_form(self.headers.get("Content-Type"), body)
            if not form.get("image"):
                raise RequestError(400, "The form has no image.")
            profile = form.get("profile", b"PatientId").decode().strip()
            text = recognize(form["image"])
            fields = patient_id_fields(text) if profile == "PatientId" else {}
            self.answer(200, {"fields": fields, "rawText": text})
        except RequestError as error:
            self.answer(error.status, {"error": str(error)})
        except subprocess.TimeoutExpired:
            self.answer(504, {"error": "OCR took too long."})

    def answer(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=int(os.environ.get("OCR_SERVICE_PORT", "5090")))
    port = parser.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"OCR stand-in listening on http://127.0.0.1:{port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
