#!/usr/bin/env bash
# Starts the stand-in servers (stubs/StandIns) and makes this machine reach them:
# the launcher's host names resolve to 127.0.0.1 (/etc/hosts), a test CA made here is trusted
# for Mono (cert-sync --user), and one certificate for all the names serves HTTPS on 127.0.0.1:443.
# Usage: bash stubs/start.sh [path/to/RalriVo.exe]   (stop with: bash stubs/start.sh stop)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="$here/.run"
mkdir -p "$run"
if [ "${1:-}" = stop ]; then
  [ -f "$run/standins.pid" ] && kill "$(cat "$run/standins.pid")" 2>/dev/null || true
  rm -f "$run/standins.pid"; exit 0
fi
hosts=(launcher.example media.launcher.example privovex.example mc.privovex.example launcher-site.example
  piston-meta.mojang.com piston-data.mojang.com launcher.mojang.com libraries.minecraft.net
  resources.download.minecraft.net github.com release-assets.githubusercontent.com)
for name in "${hosts[@]}"; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
done
if [ ! -f "$run/server.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=RalriVo stand-in test CA $(date +%s)" \
    -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
  san=$(printf 'DNS:%s,' "${hosts[@]}"); san=${san%,}
  openssl req -newkey rsa:2048 -nodes -subj "/CN=privovex.example" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san" > "$run/server.ext"
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial \
    -days 3650 -extfile "$run/server.ext" -out "$run/server.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$run/server.key" -in "$run/server.crt" -out "$run/server.pfx"
fi
cert-sync --quiet --user "$run/ca.crt" >/dev/null
dotnet build -v q -nologo "$here/GameStandIn/GameStandIn.csproj" -o "$run/game" >/dev/null
dotnet build -v q -nologo "$here/StandIns/StandIns.csproj" -o "$run/standins" >/dev/null
"$here/start.sh" stop
launcher=${1:-$(cd "$here/.." && pwd)/src/bin/Debug/net48/RalriVo.exe}
STANDIN_PFX="$run/server.pfx" STANDIN_GAME="$run/game/javaw.exe" STANDIN_LAUNCHER="$launcher" \
  STANDIN_KEY="$here/release-signing-key.xml" nohup dotnet "$run/standins/StandIns.dll" > "$run/standins.log" 2>&1 &
echo $! > "$run/standins.pid"
for _ in $(seq 1 60); do
  curl -sf --cacert "$run/ca.crt" https://privovex.example/stand-in/ready >/dev/null && { echo "stand-ins ready"; exit 0; }
  sleep 0.5
done
echo "stand-ins did not start; see $run/standins.log" >&2; exit 1
