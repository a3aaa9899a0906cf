#!/usr/bin/env bash
# The launcher's tests: its built-in self-test, then the console flow of the built launcher against
# the stand-in update server (stubs/server), served on a free loopback port.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -nologo -v quiet
app=src/bin/Release/net10.0
"$app/VesperLauncher" --selftest

tmp=$(mktemp -d); server=
trap '[ -n "$server" ] && kill "$server"; rm -rf "$tmp"' EXIT
cp -r stubs/server "$tmp/www"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$tmp/www" >"$tmp/server.log" 2>&1 &
server=$!
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done

passed=0; failed=0
check() { # NAME COMMAND...: one check, counted
  if "${@:2}"; then passed=$((passed + 1)); echo "PASS  $1"; else failed=$((failed + 1)); echo "FAIL  $1"; cat "$tmp/out"; fi
}
settings() { # CONFIG_HOME [CLIENT_FOLDER]
  mkdir -p "$1/VesperLauncher"
  printf '{"BaseUrl": "http://127.0.0.1:%s", "ClientFolder": "%s", "Language": "en"}\n' "$port" "${2:-}" >"$1/VesperLauncher/settings.json"
}
launch() { # CONFIG_HOME INPUT [LAUNCHER]: runs the launcher, output in $tmp/out
  printf '%s' "$2" | XDG_CONFIG_HOME="$1" PATH="$PWD/stubs:$PATH" TMPDIR="$tmp" "${3:-$app/VesperLauncher}" >"$tmp/out" 2>&1
}
has() { grep -qF -- "$1" "$tmp/out"; }

mkdir -p "$tmp/client/system"
settings "$tmp/cfg" "$tmp/client"
check "first run: status, news, files updated" eval 'launch "$tmp/cfg" "" && has "Server: Online" && has "Players online: 42" &&
  has "Winter event" && has "Files to update: 4" && has "Update complete." && has "Ready"'
same_files() {
  for f in $(python3 -c 'import json, sys; print(*(f["path"] for f in json.load(open(sys.argv[1]))["files"]))' stubs/server/files/manifest.json); do
    cmp -s "stubs/server/files/$f" "$tmp/client/$f" || return 1
  done
  grep -q '"GameHost": "localhost"' "$tmp/cfg/VesperLauncher/settings.json"
}
check "every listed file arrived byte for byte, game host stored" same_files
check "second run: files up to date" eval 'launch "$tmp/cfg" "" && has "Files are up to date."'

mkdir -p "$tmp/nosystem"
settings "$tmp/cfg2"
check "a folder without system/ is refused" eval '! launch "$tmp/cfg2" "$tmp/nosystem" && has "no \"system\" subfolder"'

# A newer launcher offered in version.json: downloaded, swapped in by stubs/cmd.exe and started.
cp -r "$app" "$tmp/app"
mkdir -p "$tmp/www/files/launcher"
printf '#!/bin/sh\necho restarted >"$(dirname "$0")/restarted"\n' >"$tmp/www/files/launcher/VesperLauncher"
printf '{"launcher": {"version": "9.0.0", "file": "launcher/VesperLauncher", "size_bytes": %s, "sha256": "%s"}}\n' \
  "$(stat -c %s "$tmp/www/files/launcher/VesperLauncher")" "$(sha256sum "$tmp/www/files/launcher/VesperLauncher" | cut -d' ' -f1)" \
  >"$tmp/www/files/version.json"
swapped() {
  launch "$tmp/cfg" $'y\n' "$tmp/app/VesperLauncher" && has "Installing update" || return 1
  for _ in $(seq 100); do [ -f "$tmp/app/restarted" ] && break; sleep 0.1; done
  sleep 1.5  # the swap script removes .old and itself a second after the start
  cmp -s "$tmp/www/files/launcher/VesperLauncher" "$tmp/app/VesperLauncher" && [ -f "$tmp/app/restarted" ] &&
    [ ! -e "$tmp/app/VesperLauncher.old" ] && [ ! -e "$tmp/app/VesperLauncher.new" ] && ! ls "$tmp"/vesper-update-*.bat 2>/dev/null
}
check "self-update: newer launcher downloaded, swapped in and restarted" swapped

echo "flow: $passed passed, $failed failed"
[ "$failed" -eq 0 ]
