#!/bin/bash
# The one command that builds everything and runs every test (README, "Build and test").
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/certs.sh
export SOFTHSM2_CONF=$PWD/stubs/out/softhsm2.conf
# Mono maps the backslashes in the programs' paths to folders, as the README starts them.
export MONO_IOMAP=all
# The test CA's OCSP responder (openssl 3.0 takes a port only; the tests call it on 127.0.0.1).
openssl ocsp -port 8899 -index stubs/out/ca/index.txt -CA stubs/out/ca.pem \
    -rsigner stubs/out/ocsp.pem -rkey stubs/out/ocsp.key -nmin 60 >/dev/null 2>&1 &
responder=$!
trap 'kill $responder 2>/dev/null || true' EXIT
dotnet build Security.sln
# One test assembly at a time: they share the one certificate store.
xvfb-run -a dotnet test Security.sln --no-build -m:1
