#!/bin/bash
# Makes the agent's self-signed client certificate: <settings>/Certificates/SelfSigned.p12, an
# RSA key and certificate "CN=<agent id>" for client authentication and signing, valid 10 years,
# in a PKCS#12 file with an empty password. Usage: ./createClientCert.sh <agent id>
set -e
agentId="$1"
dir="/Library/Application Support/Zendedex/Agent/Certificates"
mkdir -p "$dir"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$agentId" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment" -addext "extendedKeyUsage=clientAuth" \
  -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl pkcs12 -export -inkey "$tmp/key.pem" -in "$tmp/cert.pem" -passout pass: \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out "$dir/SelfSigned.p12"
echo "Created $dir/SelfSigned.p12"
