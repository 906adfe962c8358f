#!/usr/bin/env bash
# Stand-in step for the certificate of shared reception between tills (ServidorRecepcion on the
# branch's main PC). On Windows the program makes it itself on the first "Activar red"; under Mono
# CertificateRequest.CreateSelfSigned throws, so this makes the same kind of certificate with openssl
# (CN=Recepcion, RSA 3072, SHA-256, 5 years, key usage digitalSignature + keyEncipherment) as a PFX
# without password that Mono reads (PBE-SHA1-3DES, SHA-1 MAC), and stores it with the program's own
# EstadoRecepcion.Save, as <folder of the database>/recepcion-red/principal.cert.
# Run it once on the main PC before "Activar red", with the same user, HOME and LAVANDERIAPOS_DB as
# the program (the file is DPAPI-protected for that user, its key under $HOME/.config/.mono).
# Build it first (once, with the usual HOME): dotnet build stubs/recepcion-cert/SembrarCertificado.csproj
# Usage: LAVANDERIAPOS_DB=... HOME=... bash stubs/recepcion-cert/sembrar.sh
set -eu
aqui="$(cd "$(dirname "$0")" && pwd)"
tmp="$(mktemp -d)"
trap 'rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:3072 -sha256 -nodes -days 1826 -subj /CN=Recepcion \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment" \
  -keyout "$tmp/llave.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl pkcs12 -export -inkey "$tmp/llave.pem" -in "$tmp/cert.pem" -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out "$tmp/principal.pfx"
mono "$aqui/bin/Debug/net48/SembrarCertificado.exe" "$tmp/principal.pfx"
