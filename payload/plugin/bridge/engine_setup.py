"""Finds, or fetches with npm, the chat engine (codex.exe), checks that it runs, and writes its path
to the result file for the installer. Progress goes to standard output as JSON lines with a
"message" key; a failure is one sentence on standard error and exit code 1."""
import argparse
import glob
import json
import os
import platform
import shutil
import subprocess
import sys

PACKAGE = "@openai/codex@0.169.0"


def say(message):
    print(json.dumps({"message": message}), flush=True)


def fail(sentence):
    print(sentence, file=sys.stderr)
    sys.exit(1)


def probe(engine, home):
    """Returns the engine's version line, or None when it is missing or does not answer."""
    if not os.path.isfile(engine):
        return None
    os.makedirs(home, exist_ok=True)
    try:
        run = subprocess.run([engine, "--version"], env=dict(os.environ, CODEX_HOME=home), capture_output=True, text=True, timeout=60)
    except (OSError, subprocess.TimeoutExpired):
        return None
    version = run.stdout.strip()
    return version if run.returncode == 0 and version.startswith("codex-cli") else None


def fetch(cache, isolated):
    """Installs the engine's npm package into the cache and links its binary as cache/codex.exe."""
    npm = shutil.which("npm")
    if npm is None:
        fail("npm was not found, so the chat engine could not be fetched.")
    say("Fetching the chat engine with npm...")
    env = dict(os.environ)
    if isolated:
        env["npm_config_cache"] = os.path.join(cache, "npm-cache")
        env["npm_config_update_notifier"] = "false"
    os.makedirs(cache, exist_ok=True)
    if subprocess.run([npm, "install", "--prefix", cache, PACKAGE], env=env, capture_output=True).returncode != 0:
        fail("The chat engine could not be installed with npm.")
    system = {"win32": "win32", "darwin": "darwin"}.get(sys.platform, "linux")
    arch = "arm64" if platform.machine().lower() in ("arm64", "aarch64") else "x64"
    binaries = glob.glob(os.path.join(cache, "node_modules", "@openai", "codex-%s-%s" % (system, arch), "vendor", "*", "bin", "codex.exe" if system == "win32" else "codex"))
    if not binaries:
        fail("The chat engine package has no binary for this platform.")
    engine = os.path.join(cache, "codex.exe")
    if os.path.lexists(engine):
        os.remove(engine)
    os.symlink(binaries[0], engine)
    return engine


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--cache", required=True)
    parser.add_argument("--hint", required=True)
    parser.add_argument("--probe-home", required=True)
    parser.add_argument("--result", required=True)
    parser.add_argument("--isolated-test", action="store_true")
    args = parser.parse_args()
    candidates = [os.path.join(args.cache, "codex.exe")]
    hint = os.path.join(args.hint, "codex_path.txt")
    if os.path.isfile(hint):
        with open(hint, encoding="utf-8") as recorded:
            candidates.insert(0, recorded.read().strip())
    for engine in candidates:
        version = probe(engine, args.probe_home)
        if version:
            break
    else:
        engine = fetch(args.cache, args.isolated_test)
        version = probe(engine, args.probe_home)
        if not version:
            fail("The fetched chat engine did not start.")
    with open(args.result, "w", encoding="utf-8") as result:
        json.dump({"path": engine}, result)
    say("Chat engine found: " + version)


if __name__ == "__main__":
    main()
