#!/usr/bin/env bash
# Starts the built launcher under Mono with the stand-ins of this folder: the engine (python/, app/)
# laid beside the exe, the browser (chrome.exe) at the per-user Chrome path, and the licence server
# in the background, stopped by its pid when the launcher ends. Usage: start.sh [path to SolviNix.exe]
stubs=$(cd "$(dirname "$0")" && pwd)
exe=${1:-$stubs/../src/bin/Release/net48/SolviNix.exe}
port=${LICENSE_PORT:-8787}
cp -r "$stubs/python" "$stubs/app" "$(dirname "$exe")/"
chrome="${XDG_DATA_HOME:-$HOME/.local/share}/Google/Chrome/Application"
mkdir -p "$chrome" && cp "$stubs/chrome.exe" "$chrome/"
python3 "$stubs/license_server.py" "$port" &
license_server=$!
NORVALIO_LICENSE_API="http://127.0.0.1:$port/" MONO_IOMAP=all mono "$exe"
rc=$?
kill "$license_server"
exit $rc
