#!/usr/bin/env bash
# Builds the service and the SQL Server stand-in, then starts in the background PostgreSQL, the stand-in
# (127.0.0.1:1433), fastcgi-mono-server4 (127.0.0.1:9000) and nginx (http://127.0.0.1:8080).
set -euo pipefail
cd "$(dirname "$0")"
export PGHOST=127.0.0.1 PGUSER=postgres PGPASSWORD=postgres
dotnet build -v q --nologo src
dotnet build -v q --nologo stubs/SqlServer

service postgresql start
runuser -u postgres -- psql -h /var/run/postgresql -qc "ALTER USER postgres PASSWORD '$PGPASSWORD'"
for db in master CQL; do
    psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'" | grep -q 1 || createdb "$db"
done
psql -d CQL -q -v ON_ERROR_STOP=1 -c 'SET client_min_messages = warning' -f db/CQL.sql

pkill -f 'SqlServer.dll|fastcgi-mono-server4|-c nginx.conf' || true
sleep 1
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 127.0.0.1 1433 \
    "Host=$PGHOST;Username=$PGUSER;Password=$PGPASSWORD" > /tmp/cql-sqlserver.log 2>&1 &
nohup fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > /tmp/cql-fastcgi.log 2>&1 &
nginx -p "$PWD/" -c nginx.conf

for _ in $(seq 120); do
    (: < /dev/tcp/127.0.0.1/1433) 2> /dev/null &&
        curl -sf 'http://127.0.0.1:8080/api/LoginNProfile/IsValidEmailAddress?s=a@b.com' > /dev/null && exit 0
    sleep 1
done
echo "the API did not answer; see /tmp/cql-*.log" >&2
exit 1
