#!/usr/bin/env bash
# Builds the solution, starts the program and runs the tests.
set -e
cd "$(dirname "$0")"
dotnet build BRABEVIO.slnx
./start.sh
cd tests/bin/Debug/net48
MONO_IOMAP=all mono xunit.console.exe Tests.dll
