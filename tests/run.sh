#!/usr/bin/env bash
# Builds the launcher and its tests and runs them under Xvfb: first the tests that need no
# server (with the stand-ins stopped), then, with the stand-ins from stubs/ running, the rest.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build -nologo -v q tests/RalriVo.Tests/RalriVo.Tests.csproj
# The user32/dwmapi/uxtheme stand-in the launcher's window code needs under Mono (see stubs/launcher.sh).
bash stubs/launcher.sh --config-only
export MONO_CONFIG="$root/stubs/.run/mono-config"
bash stubs/start.sh stop
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test --no-build -nologo tests/RalriVo.Tests/RalriVo.Tests.csproj --filter "Category=Offline"
bash stubs/start.sh "$root/src/bin/Debug/net48/RalriVo.exe"
trap 'bash stubs/start.sh stop' EXIT
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test --no-build -nologo tests/RalriVo.Tests/RalriVo.Tests.csproj --filter "Category!=Offline"
