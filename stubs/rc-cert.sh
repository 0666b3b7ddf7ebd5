#!/bin/bash
# Stand-in for the remote collector's certificate: makes a self-signed one for localhost as DIR/rc.pfx
# (pkcs12 with -legacy, which Mono reads; empty password) and trusts it for Mono, since both the RC
# stand-in and the service check it. Usage: bash stubs/rc-cert.sh DIR
set -euo pipefail
dir=${1:-.}
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -keyout "$dir/rc.key" -out "$dir/rc.crt" 2>/dev/null
openssl pkcs12 -export -legacy -in "$dir/rc.crt" -inkey "$dir/rc.key" -out "$dir/rc.pfx" -passout pass:
# Mono's BTLS store keeps one file per subject, and cert-sync drops one that differs instead of replacing it.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -in "$dir/rc.crt" -noout -subject_hash).0"
cert-sync --quiet --user "$dir/rc.crt"
