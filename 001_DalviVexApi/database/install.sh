#!/bin/sh
# Creates the role and the database and loads the base schema (run as root on the database machine):
#   001_DalviVexApi/database/install.sh [database] [role] [password]      defaults: pritezo pritezo pritezo
# The API's DatabaseMigrationService applies its migrations on top when it starts.
set -e
DB="${1:-pritezo}"; ROLE="${2:-pritezo}"; PASSWORD="${3:-pritezo}"
HERE="$(cd "$(dirname "$0")" && pwd)"
su postgres -c "psql -v ON_ERROR_STOP=1 -q" <<SQL
DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$ROLE') THEN CREATE ROLE $ROLE LOGIN PASSWORD '$PASSWORD'; END IF; END \$\$;
GRANT pg_read_all_settings TO $ROLE;
CREATE DATABASE $DB OWNER $ROLE;
\c $DB
CREATE EXTENSION orafce;
SQL
PGPASSWORD="$PASSWORD" psql -h 127.0.0.1 -U "$ROLE" -d "$DB" -v ON_ERROR_STOP=1 -q -f "$HERE/pritezo-base.sql"
