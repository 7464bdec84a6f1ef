#!/bin/bash
# Stand-in for the OIK server's PostgreSQL database: starts PostgreSQL 15 when it is down,
# creates role cim (password cim) and database oik, applies 002_AppNs/sql/*.sql and loads
# the sample Modus documents of stubs/oik-data. Safe to run again.
set -e
cd "$(dirname "$0")/.."
port="${OIK_STUB_SQL_PORT:-5432}"

if ! pg_lsclusters -h | awk '$1 == "15" && $2 == "main" { print $4 }' | grep -q online; then
    pg_ctlcluster 15 main start
fi

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -p "$port" -d postgres <<'SQL'
SET client_min_messages = warning;
DO $$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'cim') THEN
        CREATE ROLE cim LOGIN CREATEDB PASSWORD 'cim';
    END IF;
END $$;
SQL
if ! runuser -u postgres -- psql -tAq -p "$port" -d postgres -c "SELECT 1 FROM pg_database WHERE datname = 'oik'" | grep -q 1; then
    runuser -u postgres -- createdb -p "$port" -O cim oik
fi

for f in 002_AppNs/sql/*.sql stubs/oik-data/sample.sql; do
    PGPASSWORD=cim PGOPTIONS='-c client_min_messages=warning' \
        psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U cim -d oik -f "$f"
done
