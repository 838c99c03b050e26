#!/usr/bin/env bash
# Builds everything, starts the backend and sign-in stand-in on 127.0.0.1, and runs the tests against it.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${UA_PORT:-5081}
dotnet build UniversalApp.sln -nologo -v q
dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll --urls="http://127.0.0.1:$port" &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
export PATH="$PWD/stubs/bin:$PATH" UA_BACKEND="http://127.0.0.1:$port"
for _ in $(seq 1 100); do curl -s -o /dev/null "$UA_BACKEND/search?q=x" && break; sleep 0.2; done
dotnet test tests/App.Tests/App.Tests.csproj --no-build
