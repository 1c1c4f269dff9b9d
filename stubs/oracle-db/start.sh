#!/usr/bin/env bash
# Stand-in for the program's Oracle database: a local PostgreSQL 15 with orafce (Oracle functions
# such as NVL, ADD_MONTHS, TRUNC(date,'MM'), DUAL), listening on 127.0.0.1 only. Installs the server
# from Debian if missing, then drops and recreates the database and loads schema.sql and seed.sql.
# Run as root: bash stubs/oracle-db/start.sh
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
PGVER=15 CLUSTER=main PORT=5432 DB=taxpayer DBUSER=taxpayer DBPASS=taxpayer

if [ ! -x /usr/lib/postgresql/$PGVER/bin/postgres ] || [ ! -f /usr/share/postgresql/$PGVER/extension/orafce.control ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq postgresql-$PGVER postgresql-$PGVER-orafce >/dev/null
fi

if ! pg_lsclusters -h | awk '{print $1" "$2}' | grep -qx "$PGVER $CLUSTER"; then
  pg_createcluster $PGVER $CLUSTER --port $PORT >/dev/null
fi
conf=/etc/postgresql/$PGVER/$CLUSTER/postgresql.conf
sed -i "s/^#\?listen_addresses *=.*/listen_addresses = '127.0.0.1'/" "$conf"
sed -i "s/^#\?port *=.*/port = $PORT/" "$conf"
if pg_lsclusters -h | awk -v v=$PGVER -v c=$CLUSTER '$1==v && $2==c {print $4}' | grep -q online; then
  pg_ctlcluster $PGVER $CLUSTER restart
else
  pg_ctlcluster $PGVER $CLUSTER start
fi

psql_pg() { su postgres -s /bin/sh -c "PGOPTIONS=--client-min-messages=warning psql -X -q -v ON_ERROR_STOP=1 -p $PORT $*"; }
psql_pg "-d postgres" <<SQL
DROP DATABASE IF EXISTS $DB WITH (FORCE);
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$DBUSER') THEN
    CREATE ROLE $DBUSER LOGIN PASSWORD '$DBPASS';
  END IF;
END \$\$;
CREATE DATABASE $DB OWNER $DBUSER ENCODING 'UTF8' TEMPLATE template0;
SQL
# orafce and the cast need the superuser; everything else belongs to the application role.
psql_pg "-d $DB" <<SQL
CREATE EXTENSION orafce;
-- Oracle turns text into a number wherever it meets one (comparisons, inserts); so does this database.
CREATE CAST (text AS numeric) WITH INOUT AS IMPLICIT;
ALTER DATABASE $DB SET search_path = "\$user", public, oracle, pg_catalog;
SQL
PGOPTIONS=--client-min-messages=warning PGPASSWORD=$DBPASS psql -X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p $PORT -U $DBUSER -d $DB \
  -f "$here/schema.sql" -f "$here/seed.sql"
echo "oracle-db stand-in ready: Host=127.0.0.1;Port=$PORT;Database=$DB;Username=$DBUSER"
