#!/usr/bin/env bash
# Compila la aplicación WPF y las pruebas, y corre las pruebas.
set -euo pipefail
cd "$(dirname "$0")/.."

# El escáner real de Debian y la firma de prueba en su carpeta de bases por defecto.
if ! command -v clamscan >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq clamav
fi
mkdir -p /var/lib/clamav
cp stubs/clamav/test.hdb /var/lib/clamav/

dotnet build src/SollaVik.csproj
dotnet build tests/SollaVik.Tests.csproj
dotnet build stubs/server/StubServer.csproj

# El sustituto de los mirrors de firmas, del servidor de reportes y de VirusTotal, en un root temporal.
stub=$(mktemp -d)
mkdir "$stub/root"
dotnet stubs/server/bin/Debug/net10.0/StubServer.dll "$stub/root" "$stub/cert.pem" > "$stub/port" &
stub_pid=$!
trap 'kill $stub_pid' EXIT
for _ in $(seq 150); do [ -s "$stub/port" ] && break; sleep 0.2; done

log=$(mktemp)
status=0
# netsh e ipconfig sustitutos, primero en el PATH.
HTTPS_PROXY="http://127.0.0.1:$(cat "$stub/port")" SSL_CERT_FILE="$stub/cert.pem" STUB_SERVER_ROOT="$stub/root" \
  PATH="$PWD/stubs/bin:$PATH" dotnet test tests/SollaVik.Tests.csproj --no-build 2>&1 | tee "$log" || status=$?
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+),.*/\2 passed, \1 failed/p' "$log"
exit $status
