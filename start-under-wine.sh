#!/usr/bin/env bash
# Starts Deskfloof on a Linux machine: the win-x64 build under Wine, on an Xvfb screen.
# Environment: DISPLAY (an X screen to use; else Xvfb is started on :99), WINEPREFIX,
# DESKPET_UPDATE_FEED (see README).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v wine >/dev/null || ! command -v Xvfb >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine64 wine xvfb fonts-dejavu-core
fi
dotnet publish DeskPetWin -c Release -r win-x64 --self-contained -o out/win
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
# The prefix is made once; Mono and Gecko are not needed. Wine has no Segoe UI, the pet's
# speech-bubble font, so the prefix maps it to a font the host has.
if [ ! -d "$WINEPREFIX" ]; then
  WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i
  wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v 'Segoe UI' /t REG_SZ /d 'DejaVu Sans' /f
fi
wine out/win/Deskfloof.exe
