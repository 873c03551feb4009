#!/usr/bin/env bash
# Builds every project of the solution, then runs the xunit tests under Mono in a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FenroRen.sln -c Release -nologo -v q
export XDG_CONFIG_HOME="$(mktemp -d)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# Xvfb takes a free display number itself and writes it to fd 3 once it accepts clients.
display="$(mktemp)"
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>"$display" 2>"$display.log" &
xvfb=$!
trap 'kill $xvfb' EXIT
until [ -s "$display" ]; do kill -0 $xvfb 2>/dev/null || { cat "$display.log"; exit 1; }; sleep 0.1; done
DISPLAY=":$(cat "$display")" mono "$runner" tests/FenroRen.Tests/bin/Release/net48/FenroRen.Tests.dll -noshadow -xml TestResults.xml
python3 - <<'PY'
import xml.etree.ElementTree as T
a = T.parse('TestResults.xml').getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
