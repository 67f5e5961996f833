#!/usr/bin/env bash
# Builds the setup and the stand-ins, serves the stand-in RALBETO.Updater.exe from the stand-in release server on
# loopback, starts RALBETO.Setup.exe pointed at it, and stops the server when the setup exits.
# Set PUBLISH= (empty) to start the server with nothing published.
set -e
cd "$(dirname "$0")/.."
for project in src/RALBETO.Setup stubs/ReleaseServer stubs/RALBETO.Updater; do
  dotnet build -v q -o "build/$(basename $project)" $project
done
port=${PORT:-8765}
mono build/ReleaseServer/ReleaseServer.exe $port 1.4.0 ${PUBLISH-build/RALBETO.Updater} &
server=$!
trap "kill $server" EXIT
sleep 1
RALBETO_ENDPOINT=http://127.0.0.1:$port/api/desktop-update.php mono build/RALBETO.Setup/RALBETO.Setup.exe
