#!/usr/bin/env bash
# Builds everything and runs all tests: the net10.0 ones through dotnet test, then the app's (net48)
# under Mono inside Xvfb through xunit's console runner, since dotnet test can't run net48 here.
set -euo pipefail
cd "$(dirname "$0")"

dotnet test QuaveNex.slnx
dotnet build tests/QuaveNex.UiTests
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/QuaveNex.UiTests/bin/Debug/net48/QuaveNex.UiTests.dll
