#!/usr/bin/env bash
# The test command: installs and starts what the tests need (scripts/serve.sh serves the
# example on 127.0.0.1:8080), loads the tests' own global lists, builds and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."

bash scripts/serve.sh
PGPASSWORD=dalviviomy psql -q -v ON_ERROR_STOP=1 -h localhost -U dalviviomy -d dalviviomy -f tests/data/globallists.sql
dotnet build -nologo -v q tests/DalviVio.My.Tests/DalviVio.My.Tests.csproj
cd tests/DalviVio.My.Tests/bin/Debug/net48
# A System.Web Page made outside a web host hands Mono's configuration over to System.Web, which
# doesn't read this config file: the tests that build a Page run in a process of their own.
xunit() { MONO_IOMAP=all mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe DalviVio.My.Tests.dll "$@"; }
xunit -noclass DalviVio.My.Tests.FieldsTests
xunit -class DalviVio.My.Tests.FieldsTests
