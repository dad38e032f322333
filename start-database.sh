#!/usr/bin/env bash
# Starts PostgreSQL, creates the role and database once and loads the schema into it, then
# starts the SQL Server stand-in (stubs/SqlServer) in front of it.
# Settings: SQLSERVER_PORT (1433), DB_NAME, DB_USER, DB_PASSWORD (all "brabevio").
set -e
cd "$(dirname "$0")"
port=${SQLSERVER_PORT:-1433}
db=${DB_NAME:-brabevio}
user=${DB_USER:-brabevio}
password=${DB_PASSWORD:-brabevio}
service postgresql start > /dev/null
until su postgres -c "pg_isready -q"; do sleep 1; done
if [ -z "$(su postgres -c "psql -tAc \"select 1 from pg_roles where rolname = '$user'\"")" ]; then
	su postgres -c "psql -qc \"create role $user login password '$password'\""
	su postgres -c "createdb -O $user $db"
	PGPASSWORD=$password psql -q -h localhost -U "$user" -d "$db" -f BRABEVIO.FinancialModeler/App_Data/schema.sql
fi
if ! (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; then
	nohup mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe "$port" > /tmp/sqlserver-stand-in.log 2>&1 &
	until (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 1; done
fi
echo "SQL Server stand-in on 127.0.0.1,$port (database $db, user $user)"
