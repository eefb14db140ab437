#!/usr/bin/env bash
# Builds Trike with its stand-ins into out/trike, BrowserSetup into out/browser-setup, the
# stand-in browser into out/browser and the stand-in web server; "./build.sh test" then builds and
# runs every test: the engine's under Wine, BrowserSetup's under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export WINEDEBUG=-all WINEDLLOVERRIDES="mshtml=" MONO_IOMAP=all
net() { dotnet publish "$@" -c Release -nologo -v quiet; }
net Trike/Trike.csproj -r win-x64 --self-contained -o out/trike
net stubs/VideoHelper/VideoHelper.csproj -o out/trike/runtime
cp stubs/VideoHelper/youtube.py out/trike/
net BrowserSetup/BrowserSetup.csproj -o out/browser-setup
net stubs/Browser/Browser.csproj -o out/browser
dotnet build stubs/WebServer/WebServer.csproj -c Release -nologo -v quiet
[ "${1:-}" = test ] || exit 0
net tests/Trike.Tests/Trike.Tests.csproj -r win-x64 --self-contained -o out/tests
cp -r out/trike/runtime out/trike/youtube.py out/tests/
net tests/BrowserSetup.Tests/BrowserSetup.Tests.csproj -o out/browser-tests
# A new Wine prefix is made without Wine's own .NET Framework and browser, which it would fetch.
[ -d ~/.wine ] || { WINEDLLOVERRIDES="mscoree,mshtml=" wine wineboot -i; wine winecfg -v win10; }
status=0
# The test runner sets the console encoding, which Wine allows only on a console, so it gets a terminal.
script -qec "stty cols 250; wine out/tests/Trike.Tests.exe -noColor" out/engine.log < /dev/null || status=1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe out/browser-tests/BrowserSetup.Tests.dll | tee out/browser.log || status=1
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/engine.log out/browser.log \
    | awk '{ t += $1; f += $2 + $3; s += $4 } END { print t - f - s " passed, " f " failed" }'
exit $status
