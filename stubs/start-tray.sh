#!/usr/bin/env bash
# Starts the tray program with its stand-ins: Xvfb and trayer when no display answers, the Win32
# clipboard, Explorer, and the private network namespace.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
export DISPLAY=${DISPLAY:-:99}
if ! xdpyinfo >/dev/null 2>&1; then
  Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
  trayer --edge bottom --align right --widthtype request --height 24 --SetDockType true >/dev/null 2>&1 &
  sleep 1
fi
export LD_LIBRARY_PATH=$top/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} PATH=$top/stubs/explorer:$PATH
exec "$top/stubs/netns.sh" mono "$top/src/bin/Debug/net48/Tailfeather.exe"
