#!/usr/bin/env bash
# Stand-in for the platform's database server: starts the local PostgreSQL, gives user postgres the
# password postgres, and creates database platform from schema.sql when it does not exist.
set -e
cd "$(dirname "$0")"
command -v pg_lsclusters >/dev/null || { apt-get update && apt-get install -y postgresql; }
read -r version cluster _ < <(pg_lsclusters -h)
pg_lsclusters -h | grep -q online || pg_ctlcluster "$version" "$cluster" start
runuser -u postgres -- psql -qc "ALTER USER postgres PASSWORD 'postgres'"
if ! runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'platform'" | grep -q 1; then
	runuser -u postgres -- createdb platform
	runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d platform < schema.sql
fi
