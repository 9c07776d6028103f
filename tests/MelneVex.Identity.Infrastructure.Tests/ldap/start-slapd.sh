#!/bin/sh
# Starts a throw-away slapd for the identity LDAP tests on 127.0.0.1:${1:-3389}, with the
# directory in a temporary folder, and loads seed.ldif. Afterwards:
#   export MELNEVEX_TEST_LDAP=127.0.0.1:${1:-3389}
# Stop it with: kill "$(cat "$MVX_SLAPD_DIR/slapd.pid")"
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3389}
dir=${MVX_SLAPD_DIR:-/tmp/mvx-slapd-$port}
rm -rf "$dir" && mkdir -p "$dir/db"
sed "s|@DIR@|$dir|g" "$here/slapd.conf" > "$dir/slapd.conf"
/usr/sbin/slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in 1 2 3 4 5 6 7 8 9 10; do
  ldapsearch -x -H "ldap://127.0.0.1:$port" -b "" -s base >/dev/null 2>&1 && break
  sleep 0.5
done
ldapadd -x -H "ldap://127.0.0.1:$port" -D "cn=admin,dc=example,dc=test" -w admin-secret -f "$here/seed.ldif" >/dev/null
echo "slapd on 127.0.0.1:$port (pid $(cat "$dir/slapd.pid"))"
