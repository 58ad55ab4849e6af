#!/usr/bin/env bash
# Builds the program and its tests, starts the services (scripts/services.sh) and runs the tests with Mono under Xvfb.
set -uo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
cd "$top"
dotnet build tests/SignatureMessageServer.Tests/SignatureMessageServer.Tests.csproj -c Release -nologo -v q || exit 1
bash scripts/services.sh || exit 1
out=tests/SignatureMessageServer.Tests/bin/Release
export MONO_IOMAP=all
timeout 1800 xvfb-run -a -s "-screen 0 1280x1024x24" mono "$out/xunit.console.exe" "$out/SignatureMessageServer.Tests.dll" \
    -noappdomain -parallel none -xml "$out/TestResult.xml"
rc=$?
summary=$(grep -o '<assembly [^>]*>' "$out/TestResult.xml" 2>/dev/null | head -n 1)
passed=$(sed -n 's/.* passed="\([0-9]*\)".*/\1/p' <<< "$summary")
failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<< "$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
[ "$rc" -eq 0 ] && [ -n "$passed" ] && [ "${failed:-1}" -eq 0 ]
