#!/usr/bin/env bash
# Setup for the stand-in store (run as root; idempotent): a local CA and a certificate for
# eltavanstudio.com signed by it, the CA trusted in the system store and in Mono's, and
# eltavanstudio.com pointed at this machine in /etc/hosts. Not part of the launcher.
set -euo pipefail
pki=/var/lib/eltavan-stub
mkdir -p "$pki"
cd "$pki"
if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Eltavan stand-in local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  rm -f eltavanstudio.com.crt
fi
if [ ! -f eltavanstudio.com.crt ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=eltavanstudio.com" -keyout eltavanstudio.com.key -out site.csr 2>/dev/null
  printf 'subjectAltName=DNS:eltavanstudio.com\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > site.ext
  openssl x509 -req -in site.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 -extfile site.ext -out eltavanstudio.com.crt 2>/dev/null
  rm -f site.csr site.ext
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/eltavan-stub-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/eltavan-stub-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null; fi
grep -qE '^127\.0\.0\.1[[:space:]]+eltavanstudio\.com([[:space:]]|$)' /etc/hosts || echo "127.0.0.1 eltavanstudio.com" >> /etc/hosts
