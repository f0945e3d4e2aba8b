#!/usr/bin/env bash
# Start: a socat pair as the serial line, the device stand-in at address 1 on one end,
# and the example on the other: example/run.sh ADDRESS START COUNT [VALUE...]
set -e
cd "$(dirname "$0")/.."
dir=$(mktemp -d)
socat pty,raw,echo=0,link="$dir/A" pty,raw,echo=0,link="$dir/B" &
socat_pid=$!
trap 'kill $device_pid $socat_pid 2>/dev/null; rm -rf "$dir"' EXIT
while [ ! -e "$dir/A" ] || [ ! -e "$dir/B" ]; do sleep 0.1; done
dotnet build -v q --nologo stubs/ModbusDevice >/dev/null
dotnet build -v q --nologo example >/dev/null
dotnet stubs/ModbusDevice/bin/Debug/net10.0/ModbusDevice.dll "$dir/A" 1 &
device_pid=$!
sleep 1
dotnet example/bin/Debug/net10.0/Example.dll "$dir/B" "$@"
