#!/usr/bin/env bash
# Starts SoftwareManager on this machine against the stand-ins of stubs/: builds the program and
# the stand-ins, lays out the served sample data, starts the stub server and points http_proxy and
# https_proxy at it, installs UpTool 1.0.0 (so the catalogue's UpTool 2.0.0 offers 升级), then runs
# the program under Mono from the working directory that holds the explorer.exe and control.exe
# stand-ins (under Xvfb when there is no display). The server stops when the program exits.
#
#   ./start.sh [http|aria2|thunder]     download engine of the sample catalogue (default http)
set -euo pipefail
engine="${1:-http}"
here="$(cd "$(dirname "$0")" && pwd)"
run="${SOFTWAREMANAGER_RUN_DIR:-/tmp/softwaremanager-run}"
bin=bin/Debug/net48

for project in src/SoftwareManager.csproj stubs/installer stubs/opener; do
    dotnet build "$here/$project" -nologo -v q
done
mkdir -p "$run"
python3 "$here/stubs/layout.py" --out "$run" --engine "$engine" \
    --installer "$here/stubs/installer/$bin/installer.exe" --opener "$here/stubs/opener/$bin/opener.exe"

: > "$run/server.log"
python3 -u "$here/stubs/server.py" --root "$run/www" --rate 2000000 > "$run/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until grep -q "listening on" "$run/server.log"; do sleep 0.2; done
port=$(sed -n 's/^listening on //p' "$run/server.log")
export http_proxy="http://127.0.0.1:$port" https_proxy="http://127.0.0.1:$port"

cp "$here/stubs/installer/$bin/installer.exe" "$run/UpTool_1.0.0.exe"
mono "$run/UpTool_1.0.0.exe" > /dev/null

cd "$run/work"
if [ -n "${DISPLAY:-}" ]; then
    mono "$here/src/$bin/SoftwareManager.exe"
else
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$here/src/$bin/SoftwareManager.exe"
fi
