#!/bin/sh
# Starts the device stand-in (stubs/FennodexDevice) in the background and the tool in front, both inside the private
# loopback LAN (stubs/lan); the stand-in stops when the tool's window closes. Arguments: the stand-in's addresses.
set -e
cd "$(dirname "$0")"
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a "$0" "$@"
dotnet build -v q src/fennodex-device-search-tool
dotnet build -v q stubs/FennodexDevice
exec stubs/lan sh -c 'mono stubs/FennodexDevice/bin/Debug/net48/FennodexDevice.exe "$@" & mono src/fennodex-device-search-tool/bin/Debug/net48/fennodex-device-search-tool.exe; kill $!' sh "$@"
