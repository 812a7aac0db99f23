#!/usr/bin/env bash
# Builds the service and its tests, and runs the tests under Mono with a scratch <ApplicationData>.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Garvovex.Printing.Sense.Service.Tests.csproj -c Release -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
XDG_CONFIG_HOME="$(mktemp -d)" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/Garvovex.Printing.Sense.Service.Tests.dll -noshadow
