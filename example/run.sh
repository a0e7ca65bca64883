#!/usr/bin/env bash
# Starts the device stand-ins on 127.0.0.1 with their shipped data (NVR pages on port 8080, camera system info
# on port 80), then the example on the display, or under xvfb-run where there is none, for at most 20 seconds:
#   bash example/run.sh camera|videoserver|nvr <host[:port]> <user> <password> [camera number]
set -u
cd "$(dirname "$0")/.."
dotnet build -v q -nologo example/Example.csproj >/dev/null && dotnet build -v q -nologo stubs/DeviceServer/DeviceServer.csproj >/dev/null || exit 1
stubs=stubs/DeviceServer/bin/Debug/net48
mono $stubs/DeviceServer.exe nvr 8080 $stubs/nvr.xml camera 127.0.0.1 $stubs/camera.txt &
trap 'kill $!' EXIT
sleep 1
if [ -n "${DISPLAY:-}" ]; then run=(); else run=(xvfb-run -a); fi
timeout 20 "${run[@]}" mono example/bin/Debug/net48/Example.exe "$@"
