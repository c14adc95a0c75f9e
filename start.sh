#!/usr/bin/env bash
# Starts the editor under Wine on a virtual screen; its arguments go on to the editor
# (--plugin PATH, -p PATH, --moved-from PATH, --after PID), with Windows paths (Z:\ is /).
set -euo pipefail
cd "$(dirname "$0")"
. scripts/wine.sh
dotnet publish src -c Release -o out/editor --nologo -v q
echo "The editor's address is logged to out/editor/ChestGUI-Editor.log"
exec xvfb-run -a -s "-screen 0 1400x900x24" wine out/editor/ChestGUI-Editor.exe "$@"
