#!/usr/bin/env bash
# Builds RaldeTix.exe and the stand-ins if needed, runs the stand-in setup, starts the stand-in store
# (unless one answers already) and then RaldeTix.exe under Mono, on $DISPLAY or on an Xvfb display of its own.
set -euo pipefail
cd "$(dirname "$0")"
exe=EltavanStudio/bin/Release/net48/RaldeTix.exe
store=stubs/store/bin/Release/net10.0/EltavanStoreStandIn.dll
[ -f "$exe" ] || dotnet build EltavanStudio/EltavanStudio.csproj -c Release -nologo -v q
[ -f stubs/game/bin/Release/net48/PavilhaoCarmim-Win64-Shipping.exe ] || dotnet build stubs/game/Game.csproj -c Release -nologo -v q
[ -f "$store" ] || dotnet build stubs/store/Store.csproj -c Release -nologo -v q
stubs/setup.sh
if ! curl -sf https://eltavanstudio.com/api/v1/catalog >/dev/null 2>&1; then
  dotnet "$store" >stubs/store.log 2>&1 &
  echo "Loja substituta: PID $!, registro em stubs/store.log"
  for _ in $(seq 100); do curl -sf https://eltavanstudio.com/api/v1/catalog >/dev/null && break; sleep 0.2; done
fi
if [ -z "${DISPLAY:-}" ]; then
  display=90
  while [ -e "/tmp/.X11-unix/X$display" ] || [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
  Xvfb ":$display" -screen 0 1600x1000x24 -nolisten tcp -noreset >/dev/null 2>&1 &
  export DISPLAY=":$display"
  echo "Xvfb em DISPLAY=$DISPLAY"
fi
export MONO_IOMAP=all
exec mono "$exe" "$@"
