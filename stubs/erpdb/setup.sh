#!/usr/bin/env bash
# Sets up the stand-in for the ERP's company database on this machine: Debian's Firebird 3 server
# (installed when missing, started without systemd), its client library loadable as libfbembed.so
# for the embedded engine, SYSDBA's password set to the one the agent's ConexionConfig defaults to,
# and company 01 created from schema.sql and seed.sql at
#   <dir>/Empresa01/Datos/SAE90EMPRE01.FDB
# the layout EmpresaDiscoveryService looks for under DirectorioAspel.
# Usage: stubs/erpdb/setup.sh [dir]    (dir defaults to /var/lib/firebird/3.0/data/aspel)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir="${1:-/var/lib/firebird/3.0/data/aspel}"
password=masterkey
pwfile=/etc/firebird/3.0/SYSDBA.password

if ! command -v fbguard >/dev/null 2>&1 && [ ! -x /usr/sbin/fbguard ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq firebird3.0-server firebird3.0-utils >/dev/null
fi

# The client library carries the embedded engine; the Firebird client opens it (ServerType=1) as fbembed.
client="$(dpkg -L libfbclient2 | grep -E '^/usr/lib/[^/]+/libfbclient\.so\.2$' | head -n 1)"
ln -sf libfbclient.so.2 "$(dirname "$client")/libfbembed.so"
ldconfig

if ! (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null; then
  mkdir -p /run/firebird3.0
  chown firebird:firebird /run/firebird3.0
  su firebird -s /bin/sh -c "/usr/sbin/fbguard -daemon -forever"
  for _ in $(seq 1 30); do
    (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break
    sleep 1
  done
fi

# The package writes a random SYSDBA password into its file; alter it from that one.
current="$(. "$pwfile" && echo "${ISC_PASSWORD:-}")"
if [ "$current" != "$password" ]; then
  printf "CREATE DATABASE 'localhost:%s';\nALTER USER SYSDBA PASSWORD '%s';\nCOMMIT;\nDROP DATABASE;\n" \
    "/tmp/erpdb-setup-$$.fdb" "$password" | isql-fb -q -user SYSDBA -password "$current"
  sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$password\"/" "$pwfile"
fi

db="$dir/Empresa01/Datos/SAE90EMPRE01.FDB"
if [ ! -f "$db" ]; then
  mkdir -p "$dir/Empresa01/Datos"
  chown -R firebird:firebird "$dir"
  {
    echo "CREATE DATABASE 'localhost:$db' USER 'SYSDBA' PASSWORD '$password' DEFAULT CHARACTER SET UTF8;"
    cat "$here/schema.sql"
    echo "COMMIT;"
    cat "$here/seed.sql"
    echo "COMMIT;"
  } | isql-fb -q -user SYSDBA -password "$password"
fi
echo "erpdb: Firebird on 127.0.0.1:3050, company 01 at $db"
