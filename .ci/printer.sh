#!/usr/bin/env bash
# Printer stand-in: a CUPS queue "PDF" on Debian's cups-pdf. What System.Drawing.Printing
# (libgdiplus over libcups) prints to it lands as a PDF file in /var/spool/cups-pdf/PDF.
# Runs as root; safe to run again.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
OUT=/var/spool/cups-pdf/PDF
if ! dpkg -s cups printer-driver-cups-pdf libgdiplus >/dev/null 2>&1; then
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends cups printer-driver-cups-pdf libgdiplus >/dev/null
fi
# every job into one known folder, whoever prints
sed -i "s|^#\?Out .*|Out $OUT|" /etc/cups/cups-pdf.conf
mkdir -p "$OUT"
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  cupsd
  for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
  lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E 2>/dev/null
fi
cupsenable PDF
cupsaccept PDF
lpadmin -d PDF
lpstat -p PDF
