#!/usr/bin/env python3
"""Local stand-in for the OpenAI Responses endpoint (POST /v1/responses) that the PDF OCR service and the
typing-assistance service call. It listens on 127.0.0.1 and answers their two requests in the shapes they parse:
a "pdf_ocr_page" request with the words Tesseract (the tesseract-ocr package) reads in the sent PNG, grouped into
blocks with boxes on a 0..1000 scale; a "typing_assistance" request with the sentence as sent, since the language
model can't be had here. Usage: python3 responses_endpoint.py [port]  (default 8765)"""
import base64, json, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def ocr_page(png):
    with tempfile.NamedTemporaryFile(suffix=".png") as image:
        image.write(png)
        image.flush()
        tsv = subprocess.run(["tesseract", image.name, "stdout", "tsv"], capture_output=True, check=True, text=True).stdout
    rows = [line.split("\t") for line in tsv.splitlines()[1:]]
    width, height = next((int(r[8]), int(r[9])) for r in rows if r[0] == "1")
    blocks, low_confidence = {}, False
    for level, _, block, paragraph, line, _, left, top, w, h, conf, *text in rows:
        word = "\t".join(text).strip()
        if level != "5" or not word:
            continue
        low_confidence |= float(conf) < 60
        entry = blocks.setdefault(block, {"lines": {}, "box": [width, height, 0, 0]})
        entry["lines"].setdefault((paragraph, line), []).append(word)
        box, (x0, y0) = entry["box"], (int(left), int(top))
        entry["box"] = [min(box[0], x0), min(box[1], y0), max(box[2], x0 + int(w)), max(box[3], y0 + int(h))]
    result = []
    for order, entry in enumerate(blocks.values()):
        x0, y0, x1, y1 = entry["box"]
        bbox = [round(x0 * 1000 / width, 2), round(y0 * 1000 / height, 2), round(x1 * 1000 / width, 2), round(y1 * 1000 / height, 2)]
        text = "\n".join(" ".join(words) for words in entry["lines"].values())
        result.append({"order": order, "kind": "paragraph", "text": text, "bbox": bbox})
    notes = ["Some words were read with low confidence."] if low_confidence else []
    return {"blocks": result, "review_needed": low_confidence, "review_notes": notes}


class Handler(BaseHTTPRequestHandler):
    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":  # the typing request comes chunked
            return self.rfile.read(int(self.headers["Content-Length"]))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

    def do_POST(self):
        request = json.loads(self.read_body())
        if request["text"]["format"]["name"] == "pdf_ocr_page":
            image_url = request["input"][1]["content"][0]["image_url"]
            answer = ocr_page(base64.b64decode(image_url.split(",", 1)[1]))
        else:
            answer = {"text": request["input"]}
        body = json.dumps({"object": "response", "status": "completed", "model": request["model"], "output": [
            {"type": "message", "role": "assistant", "content": [{"type": "output_text", "text": json.dumps(answer)}]}]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    print(f"Responses stand-in on http://127.0.0.1:{port}/v1/responses", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
