#!/bin/sh
# Builds bin/SqlServerStandIn.exe with Mono's C# compiler. Needs libsqlite3.so.0 at run time.
set -e
cd "$(dirname "$0")"
mkdir -p bin
mcs -nologo -warnaserror+ -out:bin/SqlServerStandIn.exe SqlServerStandIn.cs TSql.cs
