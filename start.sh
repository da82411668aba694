#!/bin/bash
# Builds and starts WSDocumentManager at http://127.0.0.1:8080/: nginx in front of fastcgi-mono-server4,
# PostgreSQL holding the token schema. Installs what is missing first.
# "bash start.sh stop" stops what it started; the process ids are kept in .run/.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
mkdir -p "$RUN"

stop() {
    for name in fastcgi nginx; do
        if [ -f "$RUN/$name.pid" ]; then
            kill "$(cat "$RUN/$name.pid")" 2>/dev/null || true
            rm -f "$RUN/$name.pid"
        fi
    done
    if [ -f "$RUN/postgresql" ]; then
        pg_ctlcluster $(cat "$RUN/postgresql") stop
        rm -f "$RUN/postgresql"
    fi
}

stop
if [ "$1" = stop ]; then
    exit 0
fi

if ! dpkg -s mono-devel mono-fastcgi-server4 nginx postgresql curl >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-fastcgi-server4 nginx postgresql curl
fi

# PostgreSQL, with the database, its user and the token schema
read -r version cluster status <<<"$(pg_lsclusters -h | awk 'NR == 1 { print $1, $2, $4 }')"
if [ "$status" != online ]; then
    pg_ctlcluster "$version" "$cluster" start
    echo "$version $cluster" > "$RUN/postgresql"
fi
export PGOPTIONS="-c client_min_messages=warning"
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE wsdm LOGIN PASSWORD ''wsdm''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'wsdm')\gexec
SELECT 'CREATE DATABASE wsdm OWNER wsdm' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'wsdm')\gexec
SQL
PGPASSWORD=wsdm psql -q -h 127.0.0.1 -U wsdm -d wsdm -v ON_ERROR_STOP=1 -f src/Schema.sql

dotnet build src/WSDocumentManager.csproj -nologo -v quiet

MONO_MANAGED_WATCHER=disabled nohup fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
nginx -p "$ROOT/" -c "$ROOT/server/nginx.conf"

for attempt in $(seq 120); do
    if curl -sf http://127.0.0.1:8080/api/Token/GetUserID/none >/dev/null; then
        echo "WSDocumentManager is running at http://127.0.0.1:8080/"
        exit 0
    fi
    sleep 1
done
echo "WSDocumentManager did not answer; see $RUN/fastcgi.log" >&2
exit 1
