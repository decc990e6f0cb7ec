#!/usr/bin/env bash
# Runs the launcher under Mono on this machine with the user32/dwmapi/uxtheme stand-in (stubs/user32) mapped in
# through a Mono config that only this script (and tests/run.sh) uses.
# Usage: bash stubs/launcher.sh [launcher arguments]   (under X, e.g. xvfb-run)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run"
if [ ! -f "$run/libuser32-standin.so" ] || [ "$here/user32/user32.c" -nt "$run/libuser32-standin.so" ]; then
  gcc -shared -fPIC -O2 -o "$run/libuser32-standin.so" "$here/user32/user32.c" -lX11
fi
maps=""
for dll in user32 dwmapi uxtheme; do maps="$maps<dllmap dll=\"$dll.dll\" target=\"$run/libuser32-standin.so\"/>"; done
sed "s|</configuration>|$maps</configuration>|" /etc/mono/config > "$run/mono-config"
export MONO_CONFIG="$run/mono-config"
[ "${1:-}" = "--config-only" ] && exit 0
launcher="$here/../src/bin/Debug/net48/RalriVo.exe"
[ -f "$launcher" ] || dotnet build -nologo -v q "$here/../src/RalriVo.csproj"
exec mono "$launcher" "$@"
