#!/usr/bin/env bash
# Builds everything and runs all tests: the net10.0 ones through dotnet test, then the app's (net48)
# under Mono inside Xvfb through xunit's console runner, since dotnet test can't run net48 here.
set -euo pipefail
cd "$(dirname "$0")"

# PowerShell, which the service's self-test modes run their scripted agents in, as powershell.exe.
if [ ! -x .tools/pwsh ]; then
  dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
fi
ln -sf pwsh .tools/powershell.exe

dotnet test QuaveNex.slnx
dotnet build tests/QuaveNex.UiTests
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/QuaveNex.UiTests/bin/Debug/net48/QuaveNex.UiTests.dll
