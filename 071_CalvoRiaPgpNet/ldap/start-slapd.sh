#!/usr/bin/env bash
# Starts Debian's slapd as the LDAP key server for LdapClient (071) on 127.0.0.1:${LDAP_PORT:-3890},
# with a fresh database in ${LDAP_DIR:-/tmp/pgp-slapd} loaded from base.ldif. Stop it with
# kill "$(cat "$LDAP_DIR/slapd.pid")".
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${LDAP_PORT:-3890}"
dir="${LDAP_DIR:-/tmp/pgp-slapd}"
if [ -f "$dir/slapd.pid" ] && kill -0 "$(cat "$dir/slapd.pid")" 2>/dev/null; then
  kill "$(cat "$dir/slapd.pid")"; sleep 1
fi
rm -rf "$dir" && mkdir -p "$dir/db"
cat > "$dir/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include $here/pgp.schema
# Keys are submitted and read anonymously, as on a public key server.
allow update_anon
pidfile $dir/slapd.pid
moduleload back_mdb
database mdb
suffix "dc=pgp,dc=test"
directory $dir/db
access to * by * write
CONF
slapadd -f "$dir/slapd.conf" -l "$here/base.ldif" -q
/usr/sbin/slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in $(seq 50); do
  ldapsearch -x -H "ldap://127.0.0.1:$port/" -b "" -s base namingContexts >/dev/null 2>&1 && exit 0
  sleep 0.2
done
echo "slapd did not answer on 127.0.0.1:$port" >&2; exit 1
