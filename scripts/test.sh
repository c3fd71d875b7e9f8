#!/usr/bin/env bash
# Installs what is missing (idempotent), starts Azurite, builds everything and runs the tests.
set -e
cd "$(dirname "$0")/.."
bash scripts/setup.sh
bash scripts/services.sh
export MONO_IOMAP=all
mkdir -p run
dotnet build eContracts365.slnx -nologo -clp:ErrorsOnly
set -o pipefail
dotnet test tests/Tests.csproj --no-build -nologo 2>&1 | tee run/test.log
line=$(grep -E "^(Passed|Failed)!" run/test.log | tail -1)
passed=$(echo "$line" | sed -nE 's/.*Passed: *([0-9]+).*/\1/p'); failed=$(echo "$line" | sed -nE 's/.*Failed: *([0-9]+),.*/\1/p')
echo "${passed:-0} passed, ${failed:-0} failed"
