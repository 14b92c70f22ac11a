#!/usr/bin/env bash
# Builds RaldeTix.exe, its payment helper and the tests, starts what the tests need (an X display,
# the stand-in store) and runs every test under Mono. The last line is "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

need=()
for package in mono-devel libgdiplus ca-certificates-mono xvfb xdotool openssl curl procps; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

dotnet build tests/Eltavan.Studio.Tests.csproj -c Release -nologo -v q
dotnet build stubs/game/Game.csproj -c Release -nologo -v q
dotnet build stubs/store/Store.csproj -c Release -nologo -v q
stubs/setup.sh

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT

display=90
while [ -e "/tmp/.X11-unix/X$display" ] || [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
# -noreset: by default Xvfb resets when its last client leaves, and a launcher that connects
# meanwhile (the staged copy after the first one exits) cannot open the display.
Xvfb ":$display" -screen 0 1600x1000x24 -nolisten tcp -noreset >/dev/null 2>&1 &
pids+=($!)
export DISPLAY=":$display"

run=$(mktemp -d)
dotnet stubs/store/bin/Release/net10.0/EltavanStoreStandIn.dll >"$run/store.log" 2>&1 &
pids+=($!)
for _ in $(seq 100); do curl -sf https://eltavanstudio.com/api/v1/catalog >/dev/null && break; sleep 0.2; done

# Every run gets a throwaway home: no launcher folder, Mono registry or saved session is touched.
export HOME="$run/home" XDG_DATA_HOME="$run/home/.local/share" XDG_CONFIG_HOME="$run/home/.config" MONO_IOMAP=all
mkdir -p "$XDG_DATA_HOME" "$XDG_CONFIG_HOME"

out="$root/tests/bin/Release/net48"
set +e
# -noappdomain: unloading the tests' domain under Mono can abort its UI thread and timers and hang the exit.
(cd "$out" && mono xunit.console.exe Eltavan.Studio.Tests.dll -noshadow -noappdomain -parallel none ${TEST_FILTER:-} -xml "$run/results.xml" 2>&1 \
  | grep -v -e '^  at ' -e '^X11 Error' -e '^  Error: Bad' -e '^  Request: ' -e '^  Resource ID: ' -e '^  Serial: ' -e '^  Hwnd: ' -e '^  Control: ')
set -e
passed=0; failed=1
if [ -f "$run/results.xml" ]; then
  line=$(grep -o '<assembly [^>]*>' "$run/results.xml" | head -n 1)
  value() { echo "$line" | grep -o " $1=\"[0-9]*\"" | grep -o '[0-9]*'; }
  passed=$(value passed); failed=$(( $(value failed) + $(value errors) ))
fi
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
