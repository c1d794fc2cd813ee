#!/usr/bin/env bash
# Starts qrvCAT on this machine with the stand-ins in stubs/: the radio stand-in (stubs/radio) on a
# pseudo-terminal, whose path is saved as the app's "CatPort" preference, and the MAUI host
# stand-in (stubs/Host), which reads typed commands, with the Windows shell stand-in (stubs/shell)
# answering DATA_FOLDER/Downloads as the Downloads folder. Usage: bash stubs/start.sh [DATA_FOLDER]
set -euo pipefail
cd "$(dirname "$0")/.."
data="${1:-./qrvcat-data}"
mkdir -p stubs/radio/obj stubs/shell/obj
gcc -shared -fPIC -o stubs/radio/obj/modemlines.so stubs/radio/modemlines.c -ldl
gcc -shared -fPIC -o stubs/shell/obj/shell32.dll.so stubs/shell/shell32.c
dotnet build src -v q -nologo >/dev/null
rm -f stubs/radio/obj/radio.log
python3 -u stubs/radio/radio.py > stubs/radio/obj/radio.log 2>&1 &
radio=$!
trap 'kill $radio 2>/dev/null || true' EXIT
for _ in $(seq 50); do [ -s stubs/radio/obj/radio.log ] && break; sleep 0.1; done
port="$(head -1 stubs/radio/obj/radio.log)"
echo "radio stand-in on $port (its log: stubs/radio/obj/radio.log)"
LD_PRELOAD="$PWD/stubs/radio/obj/modemlines.so" LD_LIBRARY_PATH="$PWD/stubs/shell/obj${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
XDG_DOWNLOAD_DIR="$(realpath -m "$data")/Downloads" dotnet src/bin/Debug/net10.0/qrvCAT.dll \
  --data "$data" --pref "CatPort=$port" --pref CatBaud=115200
