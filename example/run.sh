#!/usr/bin/env bash
# Starts the example on the audio files given, with the stand-in web services of stubs/WebStandIn.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/Backend.sln" -v q -nologo >/dev/null
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
coproc standin { exec mono "$root/stubs/WebStandIn/bin/Debug/net48/WebStandIn.exe" "$port"; }
trap 'kill $standin_PID 2>/dev/null || true' EXIT
read -r _ <&"${standin[0]}"
WEB_STANDIN="http://127.0.0.1:$port" mono "$root/example/bin/Debug/net48/Example.exe" "$@"
