#!/usr/bin/env bash
# Installs PostgreSQL when it is missing, starts the local server, sets the password and creates
# the database that EFEXT_CONNECTION's default names, then runs the command given ("$@").
set -euo pipefail
command -v pg_ctlcluster >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql; }
pg_ctlcluster $(pg_lsclusters -h | head -n 1 | cut -d' ' -f1,2) start >/dev/null 2>&1 || true # already running
su postgres -c "psql -qc \"alter user postgres password 'postgres'\""
su postgres -c "psql -tAc \"select 1 from pg_database where datname='efext'\"" | grep -q 1 || su postgres -c "createdb efext"
exec "$@"
