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

log=$(mktemp)
status=0
dotnet test tests/SollaVik.Tests.csproj --no-build 2>&1 | tee "$log" || status=$?
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+),.*/\2 passed, \1 failed/p' "$log"
exit $status
