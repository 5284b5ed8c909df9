#!/bin/bash
# Stand-in for the user's certificate store and CA: makes a small test CA with openssl, a
# signer certificate issued by it (CRL and OCSP addresses on 127.0.0.1), a revoked and an
# expired one, and a localhost TLS certificate for WebSocketsCmd, then imports the signer
# into Mono's personal store (certmgr). Everything goes to stubs/out/, which git ignores.
set -euo pipefail
cd "$(dirname "$0")"
OUT=out
PASS=signer
OCSP_PORT=${OCSP_PORT:-8899}
rm -rf "$OUT" && mkdir -p "$OUT/ca"
cd "$OUT"
touch ca/index.txt && echo 1000 > ca/serial && echo 1000 > ca/crlnumber

cat > ca.cnf <<CNF
[ ca ]
default_ca = test_ca
[ test_ca ]
dir = ca
database = ca/index.txt
serial = ca/serial
crlnumber = ca/crlnumber
new_certs_dir = ca
certificate = ca.pem
private_key = ca.key
default_md = sha256
default_days = 365
default_crl_days = 30
policy = any
copy_extensions = none
[ any ]
commonName = supplied
[ req ]
distinguished_name = dn
prompt = no
[ dn ]
CN = Security Test CA
[ v3_ca ]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[ signer ]
basicConstraints = CA:false
keyUsage = critical, digitalSignature, nonRepudiation
extendedKeyUsage = emailProtection, codeSigning
authorityKeyIdentifier = keyid
crlDistributionPoints = URI:file://$PWD/ca.crl
authorityInfoAccess = OCSP;URI:http://127.0.0.1:$OCSP_PORT
[ ocsp ]
basicConstraints = CA:false
keyUsage = critical, digitalSignature
extendedKeyUsage = OCSPSigning
[ tls ]
basicConstraints = CA:false
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:localhost, IP:127.0.0.1
CNF

q() { "$@" >/dev/null 2>&1; }
q openssl req -x509 -new -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -config ca.cnf -extensions v3_ca
issue() { # name, CN, extensions, extra ca args...
    local name=$1 cn=$2 ext=$3; shift 3
    q openssl req -new -newkey rsa:2048 -nodes -keyout "$name.key" -out "$name.csr" -subj "/CN=$cn"
    q openssl ca -batch -config ca.cnf -extensions "$ext" -in "$name.csr" -out "$name.pem" -notext "$@"
    openssl x509 -in "$name.pem" -outform DER -out "$name.cer"
    openssl pkcs12 -export -in "$name.pem" -inkey "$name.key" -out "$name.pfx" -passout "pass:$PASS" -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
}
# Mono pairs a stored key with its certificate by the certificate hash, which it computes only
# for SHA-1 signed certificates: the CA signs the signer with SHA-1. The signer carries the serial
# of the application certificate that both DocumentSigners sign messages (id 13) with.
echo 068BDDF491627B6700401A8F38F309BE5D81CB1F0007 > ca/serial
issue signer "Security Test Signer" signer -md sha1
# A second signer that tests put into the store for a while, to make a choice of two.
issue signer2 "Security Second Signer" signer -md sha1
issue revoked "Security Revoked Signer" signer
issue expired "Security Expired Signer" signer -startdate 20200101000000Z -enddate 20210101000000Z
issue ocsp "Security Test OCSP" ocsp
issue localhost localhost tls
q openssl ca -config ca.cnf -revoke revoked.pem
q openssl ca -config ca.cnf -gencrl -out ca.crl.pem
openssl crl -in ca.crl.pem -outform DER -out ca.crl
openssl x509 -in ca.pem -outform DER -out ca.cer

# Another CA of the same name, for a certificate that the real CA did not sign.
q openssl req -x509 -new -newkey rsa:2048 -nodes -keyout other.key -out other.pem -days 3650 -config ca.cnf -extensions v3_ca
q openssl req -new -newkey rsa:2048 -nodes -keyout forged.key -out forged.csr -subj "/CN=Security Forged Signer"
q openssl x509 -req -in forged.csr -CA other.pem -CAkey other.key -set_serial 77 -days 365 -out forged.pem
openssl x509 -in forged.pem -outform DER -out forged.cer

# The signer goes into Mono's personal store, the only one that Security reads.
for old in $(certmgr -list -c My 2>/dev/null | awk '/Unique Hash/ {print $NF}'); do
    q certmgr -del -c My "$old" || true
done
q certmgr -importKey -c -p "$PASS" My signer.pfx
q certmgr -add -c My signer.cer
# For a few of the sets made here (4 of some 150 tried), Mono does not attach the signer's key
# to its certificate in the store: the whole set is then made anew until it does.
paired=$(csharp -e 'var s = new System.Security.Cryptography.X509Certificates.X509Store("My"); s.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly); print(s.Certificates.Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>().Any(c => c.HasPrivateKey));')
if [ "$paired" != "True" ]; then
    tries=$(( ${CERTS_TRIES:-0} + 1 ))
    [ "$tries" -lt 10 ] || { echo "Mono did not attach the signer's key to its certificate" >&2; exit 1; }
    cd .. && CERTS_TRIES=$tries exec bash certs.sh
fi
echo "signer serial: $(openssl x509 -in signer.pem -noout -serial | cut -d= -f2)"

# The USB token: a SoftHSM2 token (a real PKCS#11 module) holding the signer's key and
# certificate. SOFTHSM2_CONF must point at stubs/out/softhsm2.conf for a program to see it.
mkdir -p tokens
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$PWD" > softhsm2.conf
export SOFTHSM2_CONF=$PWD/softhsm2.conf
MODULE=$(ls /usr/lib/softhsm/libsofthsm2.so /usr/lib/*/softhsm/libsofthsm2.so 2>/dev/null | head -1)
q softhsm2-util --init-token --free --label "Security Token" --so-pin 87654321 --pin 1234
q pkcs11-tool --module "$MODULE" --token-label "Security Token" --login --pin 1234 --write-object signer.cer --type cert --id 01 --label signer
openssl pkcs8 -topk8 -nocrypt -in signer.key -out signer.p8
q softhsm2-util --import signer.p8 --token "Security Token" --label signer --id 01 --pin 1234
echo "token module: $MODULE"
