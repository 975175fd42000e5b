#!/bin/bash
# Installs what is missing (Debian packages), builds everything, then:
#   ./run.sh test                               runs all tests
#   ./run.sh example LIB OUT.png [--preview]    LIB: print1, staffprint, staffreport, reptable
#   ./run.sh billing                            starts the billing program
set -e
cd "$(dirname "$0")"
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)

install() {
    local missing=""
    for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
    if [ -n "$missing" ]; then
        $SUDO apt-get update -qq
        DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $missing >/dev/null
    fi
}

printer() {
    # Print1's preview needs a printer: cups with a PDF printer
    install cups cups-pdf
    pgrep -x cupsd >/dev/null || $SUDO cupsd
    lpstat -p PDF >/dev/null 2>&1 || { $SUDO lpadmin -p PDF -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd && $SUDO lpadmin -d PDF; }
}

database() {
    # PostgreSQL with the databases named (App.config: billing; the tests': billing_test) and their schema
    install postgresql
    local v=$(ls /etc/postgresql | sort -n | tail -1)
    pg_lsclusters -h | grep -q online || $SUDO pg_ctlcluster "$v" main start
    local psql="$([ "$(id -u)" = 0 ] && echo runuser -u postgres -- || echo sudo -u postgres) psql -q -v ON_ERROR_STOP=1"
    $psql -tc "SELECT 1 FROM pg_roles WHERE rolname='billing'" | grep -q 1 || $psql -c "CREATE ROLE billing LOGIN PASSWORD 'billing'"
    for db in "$@"; do
        $psql -tc "SELECT 1 FROM pg_database WHERE datname='$db'" | grep -q 1 || $psql -c "CREATE DATABASE $db OWNER billing"
        PGPASSWORD=billing PGOPTIONS='-c client_min_messages=warning' psql -q -h localhost -U billing -d "$db" -v ON_ERROR_STOP=1 -f src/Billing/schema.sql
    done
}

install mono-devel libmono-system-windows-forms4.0-cil xvfb xauth xdg-utils
dotnet build Billing.slnx -nologo -v q -clp:ErrorsOnly

case "$1" in
    test)
        database billing_test
        runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
        BROWSER=true xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll -parallel none
        ;;
    example)
        shift
        if [ "$3" = --preview ]; then printer; fi
        $([ "$3" = --preview ] && [ -z "$DISPLAY" ] && echo xvfb-run -a) mono examples/bin/Debug/net48/Examples.exe "$@"
        ;;
    billing)
        database billing
        mono src/Billing/bin/Debug/net48/Billing.exe
        ;;
esac
