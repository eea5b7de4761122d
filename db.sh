#!/usr/bin/env bash
# Installs PostgreSQL when it is missing, starts the local server, sets the password and creates
# the database that EFEXT_CONNECTION's default names, then runs the command given ("$@").
set -euo pipefail
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql; }
pg_lsclusters -h | grep -q . || pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" main
read -r ver name port _ _ data _ <<<"$(pg_lsclusters -h | head -n 1)"
if ! pg_isready -q -h localhost -p "$port"; then # not answering: pid and lock files left by an earlier boot are stale
	rm -f "$data/postmaster.pid" /var/run/postgresql/.s.PGSQL."$port".lock
	pg_ctlcluster "$ver" "$name" start
fi
su postgres -c "psql -qc \"alter user postgres password 'postgres'\""
su postgres -c "psql -tAc \"select 1 from pg_database where datname='efext'\"" | grep -q 1 || su postgres -c "createdb efext"
exec "$@"
