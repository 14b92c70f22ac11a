#!/usr/bin/env bash
# Builds RaldeTix.exe if needed and starts it under Mono, on $DISPLAY or on an Xvfb display of its own.
set -euo pipefail
cd "$(dirname "$0")"
exe=001_EltavanStudio/bin/Release/net48/RaldeTix.exe
[ -f "$exe" ] || dotnet build 001_EltavanStudio/EltavanStudio.csproj -c Release -nologo -v q
if [ -z "${DISPLAY:-}" ]; then
  display=90
  while [ -e "/tmp/.X11-unix/X$display" ] || [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
  Xvfb ":$display" -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 &
  export DISPLAY=":$display"
  echo "Xvfb em DISPLAY=$DISPLAY"
fi
export MONO_IOMAP=all
exec mono "$exe" "$@"
