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
dotnet test tests/Tests.csproj --no-build -nologo --logger "console;verbosity=normal" 2>&1 | tee run/test.log
passed=$(sed -nE 's/^ +Passed: +([0-9]+)$/\1/p' run/test.log | tail -1)
failed=$(sed -nE 's/^ +Failed: +([0-9]+)$/\1/p' run/test.log | tail -1)
echo "${passed:-0} passed, ${failed:-0} failed"
