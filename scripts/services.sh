#!/usr/bin/env bash
# Starts what the program and its tests use on this machine (127.0.0.1 only):
# PostgreSQL with the role and database of StringTable and a fresh schema.sql, and CUPS with the cups-pdf queue "PDF".
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)

# PostgreSQL: the cluster of the machine's postgresql package
read -r pgver pgname _ < <(pg_lsclusters -h | head -n 1)
pg_ctlcluster "$pgver" "$pgname" start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
cp "$top/src/schema.sql" /tmp/signature-schema.sql && chmod 644 /tmp/signature-schema.sql
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE signature LOGIN PASSWORD ''signature''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'signature')\gexec
DROP DATABASE IF EXISTS signature;
CREATE DATABASE signature OWNER signature;
SQL
PGPASSWORD=signature psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U signature -d signature -f /tmp/signature-schema.sql

# CUPS (no systemd: cupsd daemonizes) with the cups-pdf queue "PDF"; a job arrives as a PDF in the Out folder of
# /etc/cups/cups-pdf.conf, on Debian ${HOME}/PDF of the job's user (root: /root/PDF)
lpstat -r 2>/dev/null | grep -q 'is running' || /usr/sbin/cupsd
for i in $(seq 1 30); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 1; done
lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
cupsenable PDF && cupsaccept PDF
