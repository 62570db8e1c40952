#!/bin/sh
# Starts FastCat on Linux under Mono with the stand-ins of stubs/ wired in: builds it, runs the
# servers' stand-in on 127.0.0.1 and points the program's settings at it, sets the core's
# device feed and the plugged-device list, puts the Windows programs' stand-ins first on PATH.
# Without a DISPLAY it opens the dashboard in Xvfb.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out="$stubs/../src/bin/Debug/net48"
dotnet build "$stubs/../src/FastCat.csproj" -nologo -v q
state="${FASTCAT_STATE:-$HOME/.fastcat-linux}"
port="${FASTCAT_SERVER_PORT:-18080}"
mkdir -p "$state/server/cdn-cgi"
export FASTCAT_CORE_FEED="${FASTCAT_CORE_FEED:-$state/core_feed.txt}"
export FASTCAT_USB_DEVICES="${FASTCAT_USB_DEVICES:-$state/usb_devices.txt}"
export PATH="$stubs/windows:$PATH"
touch "$FASTCAT_CORE_FEED" "$FASTCAT_USB_DEVICES"

# the update feed names the program's own version, so the start is quiet
version=$(monodis --assembly "$out/FastCat.exe" | awk '/^Version:/ {print $2}')
printf '<?xml version="1.0" encoding="UTF-8"?>\n<item>\n  <version>%s</version>\n  <url>http://127.0.0.1:%s/FastCatSetup.exe</url>\n  <mandatory>false</mandatory>\n</item>\n' \
    "$version" "$port" > "$state/server/pc_update.txt"
[ -f "$state/server/cdn-cgi/trace" ] || printf 'ip=127.0.0.1\nloc=CN\n' > "$state/server/cdn-cgi/trace"

setting() { sed -i "/<setting name=\"$1\"/{n;s|<value>.*</value>|<value>$2</value>|}" "$out/FastCat.exe.config"; }
setting UpdateUrl "http://127.0.0.1:$port/pc_update.txt"
setting TraceUrl "http://127.0.0.1:$port/cdn-cgi/trace"
setting SpeedTestServer "http://127.0.0.1:$port"
setting DiagServerHost 127.0.0.1
setting DiagServerPort "$port"

python3 "$stubs/server/server.py" "$port" "$state/server" &
server=$!
trap 'kill $server' EXIT
if [ -n "$DISPLAY" ]; then mono "$out/FastCat.exe"; else xvfb-run -a -s "-screen 0 1280x800x24" mono "$out/FastCat.exe"; fi
