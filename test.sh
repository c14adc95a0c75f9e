#!/usr/bin/env bash
# Builds the editor and its tests for Windows and runs the tests under Wine.
set -euo pipefail
cd "$(dirname "$0")"
. scripts/wine.sh
dotnet publish src -c Release -o out/editor --nologo -v q
dotnet publish tests -c Release -o out/tests --nologo -v q
# Under Wine a run can hang after a failed test: it is given up after ten minutes.
timeout 600 wine out/tests/Tests.exe "$@" || { rc=$?; wineserver -k; exit $rc; }
