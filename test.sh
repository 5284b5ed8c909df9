#!/bin/bash
# The one command that builds everything and runs every test (README, "Build and test").
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/certs.sh
dotnet build Security.sln
xvfb-run -a dotnet test Security.sln --no-build
