#!/usr/bin/env python3
# Stands in for the bundled browser and its extension: does the browser's part of native messaging
# and no more. It starts the client in bridge mode, sends one "resolve" request framed as a 4-byte
# little-endian length plus UTF-8 JSON, and prints every framed reply until the client's output
# closes or Ctrl+C. CD_API is passed through from the environment.
# Usage: CD_API=http://127.0.0.1:5080/api python3 stubs/native-messaging-example.py \
#            src/bin/Debug/net48/CloudDesktop.Client.exe [passphrase]
import json
import struct
import subprocess
import sys
import uuid

if len(sys.argv) < 2:
    sys.exit("usage: native-messaging-example.py <CloudDesktop.Client.exe> [passphrase]")
term = sys.argv[2] if len(sys.argv) > 2 else "示例科技"
client = subprocess.Popen(["mono", sys.argv[1], "chrome-extension://ancbinjmiegfollielnbkaldbmohboam/"],
                          stdin=subprocess.PIPE, stdout=subprocess.PIPE)
request = json.dumps({"id": str(uuid.uuid4()), "type": "resolve", "term": term, "windowId": 1},
                     ensure_ascii=False).encode("utf-8")
client.stdin.write(struct.pack("<I", len(request)) + request)
client.stdin.flush()
try:
    # The client keeps running while the workspace window is open; closing its input ends it.
    while len(header := client.stdout.read(4)) == 4:
        body = client.stdout.read(struct.unpack("<I", header)[0])
        print(json.dumps(json.loads(body), ensure_ascii=False), flush=True)
except KeyboardInterrupt:
    pass
finally:
    client.stdin.close()
    client.wait()
