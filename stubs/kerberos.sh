#!/usr/bin/env bash
# Stand-in for Windows sign-in (integrated security): a throwaway Kerberos realm from Debian's krb5-kdc, its KDC on
# loopback, not a domain controller. Usage: stubs/kerberos.sh COMMAND [ARG...]
# Runs COMMAND with a ticket for the user "caller" and a keytab holding the SQL Server stand-in's service principal
# MSSQLSvc/localhost, as SqlClient asks for it at the default port, and MSSQLSvc/localhost:PORT for each port that the
# README and the tests use.
set -euo pipefail
realm=SQLSERVERDB.TEST
dir=/tmp/sqlserverdb-kerberos
kdc_port=17088
services="MSSQLSvc/localhost MSSQLSvc/localhost:1433 MSSQLSvc/localhost:14330"

if ! command -v krb5kdc >/dev/null || ! command -v kadmin.local >/dev/null || ! command -v kinit >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user >/dev/null
fi

export KRB5_CONFIG=$dir/krb5.conf KRB5_KDC_PROFILE=$dir/kdc.conf KRB5CCNAME=FILE:$dir/ccache KRB5_KTNAME=FILE:$dir/keytab

if ! { [ -f $dir/kdc.pid ] && kill -0 "$(cat $dir/kdc.pid)" 2>/dev/null; }; then
    rm -rf $dir
    mkdir -p $dir
    cat > $KRB5_CONFIG <<EOF
[libdefaults]
    default_realm = $realm
    dns_lookup_kdc = false
    rdns = false
    dns_canonicalize_hostname = false
[realms]
    $realm = {
        kdc = 127.0.0.1:$kdc_port
    }
[domain_realm]
    localhost = $realm
EOF
    cat > $KRB5_KDC_PROFILE <<EOF
[kdcdefaults]
    kdc_ports = $kdc_port
    kdc_tcp_ports = $kdc_port
[realms]
    $realm = {
        database_name = $dir/principal
        key_stash_file = $dir/stash
        acl_file = $dir/kadm5.acl
    }
[logging]
    kdc = FILE:$dir/kdc.log
EOF
    kdb5_util -r $realm -P "$(head -c 16 /dev/urandom | base64)" create -s >/dev/null
    kadmin.local -q "addprinc -clearpolicy -pw caller caller" >/dev/null
    for service in $services; do
        kadmin.local -q "addprinc -clearpolicy -randkey $service" >/dev/null
        kadmin.local -q "ktadd -k $dir/keytab $service" >/dev/null
    done
    krb5kdc -P $dir/kdc.pid
fi

tries=0
until echo caller | kinit caller >/dev/null 2>&1; do # the KDC may still be starting
    ((++tries < 20)) || { echo "kerberos.sh: no ticket from the KDC on 127.0.0.1:$kdc_port" >&2; exit 1; }
    sleep 0.5
done
exec "$@"
