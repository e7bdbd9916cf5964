#!/usr/bin/env python3
"""Stand-in for the server admin's patch tool: writes <folder>/manifest.json for every file in the folder and
signs it into manifest.json.sig (base64 RSA/SHA-256) with stubs/patch_key.pem, a test key whose public half is
PatchKey in the shipped launcher.ini.
usage: make_patch.py <folder> [--protect PATH]... [--block NAME]... [--report NAME]... [--verify]
                     [--launcher PATH VERSION] [--set forceKey=JSON]..."""
import base64, hashlib, json, os, subprocess, sys

args, folder = sys.argv[2:], sys.argv[1]
def opts(name, n=1):
    return [args[i + 1:i + 1 + n] for i, a in enumerate(args) if a == name]

def sha(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()

launcher = opts("--launcher", 2)
skip = {"manifest.json", "manifest.json.sig"} | {l[0] for l in launcher}
protect = {p[0] for p in opts("--protect")}
files = []
for dirpath, dirs, names in os.walk(folder):
    dirs[:] = [d for d in dirs if d != "received"]
    for n in sorted(names):
        rel = os.path.relpath(os.path.join(dirpath, n), folder).replace(os.sep, "/")
        if rel not in skip:
            full = os.path.join(folder, rel)
            files.append({"path": rel, "size": os.path.getsize(full), "sha256": sha(full), "protected": rel in protect})
manifest = {"files": files,
            "verify": [{"path": f["path"], "sha256": f["sha256"]} for f in files] if "--verify" in args else [],
            "blacklist": [{"name": b[0], "block": True} for b in opts("--block")] +
                         [{"name": r[0], "block": False} for r in opts("--report")]}
for path, version in launcher:
    manifest.update(launcherVersion=version, launcherUrl=path, launcherSha256=sha(os.path.join(folder, path)))
for kv in opts("--set"):
    key, value = kv[0].split("=", 1)
    manifest[key] = json.loads(value)
out = os.path.join(folder, "manifest.json")
with open(out, "w") as f:
    json.dump(manifest, f, indent=1)
key = os.path.join(os.path.dirname(os.path.abspath(__file__)), "patch_key.pem")
sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key, out], check=True, capture_output=True).stdout
with open(out + ".sig", "w") as f:
    f.write(base64.b64encode(sig).decode())
print(out, len(files), "files")
