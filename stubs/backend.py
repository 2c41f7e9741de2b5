"""Stand-in for the maker's registration and upload-link server, for running FenmeZo on this machine.

POST /register: the api-key header must equal API_KEY; answers a new random PrivateKey and keeps it.
DELETE /register?registrationKey=K: forgets a key it issued, 404 for another.
POST /upload: api-key as above; the JSON registrationKey must be one it issued and fileName is
required; answers a presigned PUT link (SigV4, 900 s) for fileName in UPLOADS_BUCKET of the S3
stand-in at S3_ENDPOINT. Started by stubs/start, which sets these variables.
"""
import os
import secrets

import boto3
from botocore.config import Config
from flask import Flask, jsonify, request

app = Flask(__name__)
issued_keys = set()
s3 = boto3.client("s3", endpoint_url=os.environ["S3_ENDPOINT"], region_name="us-east-1",
                  config=Config(signature_version="s3v4", s3={"addressing_style": "path"}))


def api_key_refused():
    if request.headers.get("api-key") != os.environ["API_KEY"]:
        return jsonify(reason="api-key missing or wrong"), 401
    return None


@app.post("/register")
def register():
    refused = api_key_refused()
    if refused:
        return refused
    key = secrets.token_urlsafe(32)
    issued_keys.add(key)
    return jsonify(PrivateKey=key)


@app.delete("/register")
def unregister():
    key = request.args.get("registrationKey")
    if key not in issued_keys:
        return jsonify(reason="registration key not issued here"), 404
    issued_keys.discard(key)
    return "", 204


@app.post("/upload")
def upload():
    refused = api_key_refused()
    if refused:
        return refused
    body = request.get_json(silent=True) or {}
    if body.get("registrationKey") not in issued_keys:
        return jsonify(reason="registration key not issued here"), 403
    if not body.get("fileName"):
        return jsonify(reason="fileName required"), 400
    link = s3.generate_presigned_url("put_object", ExpiresIn=900,
                                     Params={"Bucket": os.environ["UPLOADS_BUCKET"], "Key": body["fileName"]})
    return jsonify(ConnectionString=link)


if __name__ == "__main__":
    app.run(host="127.0.0.1", port=int(os.environ["BACKEND_PORT"]))
