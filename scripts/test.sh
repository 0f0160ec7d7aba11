#!/usr/bin/env bash
# Builds everything and runs the tests, after installing and starting the servers they need
# (MariaDB and PostgreSQL; the tests start the InfluxDB stand-in themselves). Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/start-servers.sh
dotnet test TALDAREN.Data.Stressing.sln --blame-hang-timeout 10m
