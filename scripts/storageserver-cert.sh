#!/usr/bin/env bash
# Makes the storage server's TLS certificate: a self-signed PKCS#12 file (CN localhost, SAN IP 127.0.0.1 and DNS
# localhost) with an empty export password, written where the settings name it (ServerCertFile in Settings.xml,
# "Server.pfx" by default; a relative name is taken from the settings folder).
# Usage: scripts/storageserver-cert.sh <settingsFolder>
set -euo pipefail
folder="${1:?usage: $0 <settingsFolder>}"
mkdir -p "$folder"
name=""
if [ -f "$folder/Settings.xml" ]; then
  name="$(sed -n 's:.*<ServerCertFile>\(.*\)</ServerCertFile>.*:\1:p' "$folder/Settings.xml" | head -n 1)"
fi
name="${name:-Server.pfx}"
case "$name" in
  /*) target="$name" ;;
  *) target="$folder/$name" ;;
esac
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
openssl pkcs12 -export -inkey "$work/key.pem" -in "$work/cert.pem" -passout pass: -out "$target"
echo "$target"
