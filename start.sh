#!/usr/bin/env bash
# Starts TelriZo under Mono with the stand-ins of stubs/ (see README).
# TELRIZO_DEVICES: simulated devices file (default stubs/devices.txt); ZENTATRO_PORT: port of the vendor
# web-service stand-in (default 51600); ZENTATRO_ARGS: its extra arguments (e.g. "--app-version 1.1.0.0").
# Arguments are handed to TelriZo.exe (-c, -l LEVEL, -f FILE, -nobc).
set -e
cd "$(dirname "$0")"
root=$PWD
dotnet build TelriZo.sln -nologo -v q >/dev/null
out=$root/TelriZo/bin/Debug/net48
port=${ZENTATRO_PORT:-51600}
export TELRIZO_DEVICES=${TELRIZO_DEVICES:-$root/stubs/devices.txt}
# Windows always has the Run key that TrayServer.SetStartup opens; Mono's registry gets it here.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
# The program's settings point the vendor's web service at its stand-in on this machine.
sed -i -e "s#\(key=\"ServiceURL\" value=\"\)[^\"]*#\1http://127.0.0.1:$port/#" \
    -e "s#\(key=\"SparkleServer\" value=\"\)[^\"]*#\1http://127.0.0.1:$port/appcast.xml#" "$out/TelriZo.exe.config"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
trap 'exit 143' INT TERM
mono stubs/ZentatroServer/bin/Debug/net48/ZentatroServer.exe --port "$port" $ZENTATRO_ARGS &
pids+=($!)
# Without a desktop, a virtual display with a system tray (trayer) hosts the tray icon.
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:99
    Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 & pids+=($!)
    sleep 1
    trayer --edge top --align right --widthtype request --height 24 --transparent false >/dev/null 2>&1 & pids+=($!)
fi
sleep 1
cd "$out"
mono TelriZo.exe "$@" &
pids+=($!)
wait $!
