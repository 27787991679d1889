#!/usr/bin/env bash
# Installs what is missing (Debian packages), starts PostgreSQL, creates the database
# "dalviviomy" with the global lists schema, and builds both assemblies and the example.
set -euo pipefail
cd "$(dirname "$0")/.."

packages=(mono-complete postgresql nginx-light mono-fastcgi-server4 curl)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
for i in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
psql_admin() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
psql_admin -c "DO \$\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dalviviomy') THEN CREATE ROLE dalviviomy LOGIN PASSWORD 'dalviviomy'; END IF; END\$\$;"
psql_admin -c "DROP DATABASE IF EXISTS dalviviomy WITH (FORCE);" -c "CREATE DATABASE dalviviomy OWNER dalviviomy;"
PGPASSWORD=dalviviomy psql -q -v ON_ERROR_STOP=1 -h localhost -U dalviviomy -d dalviviomy -f DalviVio.My/sql/globallists.sql

dotnet build -nologo -v q example/DalviVio.My.Example.csproj
