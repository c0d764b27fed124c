#!/usr/bin/env bash
# Makes the stand-in server's certificates and signing key in stubs/certs (redo: delete and rerun).
#   ca.pem        own small CA (20 years), the pin the launcher's skin entry points at ("ca")
#   leaf.pem/.key TLS certificate for 127.0.0.1 (SAN IP:127.0.0.1), issued by that CA
#   ky.key/.pub   stand-in release signing key (RSA 3072, PKCS#1 SHA-256 signatures)
set -euo pipefail
d="$(cd "$(dirname "$0")" && pwd)/certs"; mkdir -p "$d"; cd "$d"
days=7305
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days $days -sha256 \
  -subj "/CN=Stand-in dev CA" \
  -addext "basicConstraints=critical,CA:TRUE,pathlen:0" -addext "keyUsage=critical,keyCertSign,cRLSign"
openssl req -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj "/CN=127.0.0.1"
printf 'basicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=IP:127.0.0.1\n' > leaf.ext
openssl x509 -req -in leaf.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out leaf.pem -days $days -sha256 -extfile leaf.ext
openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:3072 -out ky.key
openssl pkey -in ky.key -pubout -out ky.pub
# The CA key is not needed once the leaf is issued; dropping it keeps anyone from issuing more.
rm -f ca.key ca.srl leaf.csr leaf.ext
