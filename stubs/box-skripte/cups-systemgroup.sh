#!/usr/bin/env bash
# Platzhalter fuer das Box-Skript /opt/prisavan/scripts/cups-systemgroup.sh (kommt auf der Box mit
# dem System-Paket, nicht aus diesem Repository). PrinterController ruft es per sudo auf, bevor er
# Drucker verwaltet. Es traegt lpadmin als SystemGroup in /etc/cups/cups-files.conf ein.
# Ausgabe: "fehlt" (Datei fehlt), "geaendert" (eingetragen, cups neu gestartet) oder "vorhanden".
set -euo pipefail
datei=/etc/cups/cups-files.conf
[ -f "$datei" ] || { echo fehlt; exit 0; }
if grep -Eq '^[[:space:]]*SystemGroup([[:space:]].*)?[[:space:]]lpadmin([[:space:]]|$)' "$datei"; then
  echo vorhanden
  exit 0
fi
if grep -Eq '^[[:space:]]*SystemGroup[[:space:]]' "$datei"; then
  sed -i -E 's/^([[:space:]]*SystemGroup[[:space:]].*)$/\1 lpadmin/' "$datei"
else
  echo 'SystemGroup lpadmin' >> "$datei"
fi
systemctl restart cups
echo geaendert
