#!/usr/bin/env bash
# Starts Deskfloof on a Linux machine: the win-x64 build under Wine, on an Xvfb screen.
# Environment: DISPLAY (an X screen to use; else Xvfb is started on :99), WINEPREFIX,
# DESKPET_UPDATE_FEED (see README).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v wine >/dev/null || ! command -v Xvfb >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine64 wine xvfb
fi
dotnet publish 002_DeskPetWin -c Release -r win-x64 --self-contained -o out/win
export WINEPREFIX="${WINEPREFIX:-$HOME/.wine-deskfloof}" WINEDEBUG=-all
# Under Wine the .NET runtime's write-xor-execute code mapping ends the process with an internal
# CLR error within a minute or two of animation; it is a runtime setting for this host only.
export DOTNET_EnableWriteXorExecute=0
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb "$DISPLAY" -screen 0 1440x900x24 -nolisten tcp &
  xvfb=$!
  trap 'kill $xvfb' EXIT
  sleep 1
fi
# The prefix is made once; Mono and Gecko are not needed.
[ -d "$WINEPREFIX" ] || WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i
wine out/win/Deskfloof.exe
