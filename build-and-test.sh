#!/usr/bin/env bash
# Builds every project of the solution, then runs the xunit tests under Mono in a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FenroRen.sln -c Release -nologo -v q
export XDG_CONFIG_HOME="$(mktemp -d)"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/FenroRen.Tests/bin/Release/net48/FenroRen.Tests.dll -noshadow -xml TestResults.xml
python3 - <<'PY'
import xml.etree.ElementTree as T
a = T.parse('TestResults.xml').getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
