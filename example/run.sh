#!/usr/bin/env bash
# Starts the stand-in ingestion gateway (stubs/IngestGateway) on a free local port and runs the
# example against it.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo stubs/IngestGateway/IngestGateway.csproj >/dev/null
dotnet build -v q -nologo example/Example.csproj >/dev/null
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
key=example-key
dotnet stubs/IngestGateway/bin/Debug/net10.0/IngestGateway.dll "$port" "$key" &
gateway=$!
trap 'kill $gateway 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
IXNETO_ENDPOINT="http://127.0.0.1:$port" IXNETO_INGEST_KEY="$key" dotnet example/bin/Debug/net10.0/Example.dll
