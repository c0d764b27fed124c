#!/usr/bin/env bash
# Builds the launcher, lays out a small game root in a temp folder (Element/CrossFire.exe placeholder,
# Data/, a licence key file naming the stand-in key server) and a skin folder whose server points at
# the stand-in server, then runs the launcher.
#   stubs/start.sh [--port 5443] [launcher args ...]      (start stubs/run-server.sh --port N apart)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"; port=5443
[ "${1:-}" = --port ] && { port="$2"; shift 2; }
dotnet build "$here/../src" -c Release -v q -nologo >&2
exe="$here/../src/bin/Release/net48/SolleRia.exe"
root="$(mktemp -d)/game"; skin="$root/skin"
mkdir -p "$root/Element" "$root/Data" "$skin"
: > "$root/Element/CrossFire.exe"
# The key file (name and line prefix are the stand-in values of Strings.H() and Strings.KI()).
printf 'KI______https://127.0.0.1:%s/Bp\r\n' "$port" > "$root/Element/H"
cp "$here/certs/ca.pem" "$skin/ca.pem"
# The skin: the built-in layout (GoiGiaoDien.MacDinh) with the server entry; its file name is the
# stand-in value of Strings.DR().
bin="$(dirname "$exe")"
MONO_PATH="$bin" csharp -r:"$exe" -r:"$bin/System.Text.Json.dll" -e "var g = SolleRia.GoiGiaoDien.MacDinh();
  g.MayChu.Manifest = \"https://127.0.0.1:$port/va/manifest.json\"; g.MayChu.Ca = \"ca.pem\";
  System.IO.File.WriteAllBytes(\"$skin/DR\", g.Json());"
run=(env MONO_IOMAP=all mono "$exe" h_u "$root" hu "$skin" "$@")
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "${run[@]}"; else exec "${run[@]}"; fi
