#!/usr/bin/env bash
# Installs (idempotently) what the build, the tests and the site need on this machine:
# Mono, fastcgi-mono-server4, nginx, Azurite, the SMTP sink's package, the storage hosts in /etc/hosts and a trusted certificate for them and localhost (the mail sink).
set -e
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null || ! command -v openssl >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx openssl ca-certificates >/dev/null
fi
command -v azurite >/dev/null || npm install -g azurite@3.37.0 >/dev/null 2>&1
[ -d "$(npm root -g)/smtp-server" ] || npm install -g smtp-server@3.21.7 >/dev/null 2>&1
# Each storage host gets a loopback address of its own, so that all three can listen on port 443.
for h in "127.0.0.2 devstoreaccount1.blob.localhost" "127.0.0.3 devstoreaccount1.queue.localhost" "127.0.0.4 devstoreaccount1.table.localhost"; do
  grep -q "${h#* }" /etc/hosts || echo "$h" >> /etc/hosts
done
# One certificate per machine, shared by every checkout, so that a second checkout does not replace the trusted one.
CERT=/var/lib/econtracts365/cert
mkdir -p $CERT run
if [ ! -f $CERT/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:devstoreaccount1.blob.localhost,DNS:devstoreaccount1.queue.localhost,DNS:devstoreaccount1.table.localhost,DNS:localhost" \
    -keyout $CERT/key.pem -out $CERT/cert.pem 2>/dev/null
fi
if ! cmp -s $CERT/cert.pem /usr/local/share/ca-certificates/econtracts-azurite.crt; then
  cp $CERT/cert.pem /usr/local/share/ca-certificates/econtracts-azurite.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1
fi
