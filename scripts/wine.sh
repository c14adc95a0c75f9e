# Sourced by test.sh and start.sh: Wine, Xvfb and this project's own Wine prefix, set up where missing.
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
if ! command -v wine >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null \
   || [ ! -d /usr/share/fonts/truetype/liberation ]; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq wine wine64 xvfb xauth fonts-liberation >/dev/null
fi
export WINEPREFIX="${WINEPREFIX:-$PWD/out/wineprefix}" WINEDLLOVERRIDES="mshtml=" WINEDEBUG=-all
# The window's text asks for Segoe UI, which Wine lacks: without a stand-in font its GDI+ finds none.
# wineboot returns before the prefix is ready: wait for its server to finish.
if [ ! -f "$WINEPREFIX/system.reg" ]; then
  mkdir -p "$(dirname "$WINEPREFIX")"
  wineboot -i >/dev/null 2>&1 || true
  wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v 'Segoe UI' /d 'Liberation Sans' /f >/dev/null 2>&1
  wineserver -w
fi
