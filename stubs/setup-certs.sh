#!/usr/bin/env bash
# Stand-in for the Windows certificate store: makes a test CA and certificates with openssl and
# imports them with Mono's certmgr into the current user's store ($XDG_CONFIG_HOME/.mono/certs).
# The files stay in $XDG_CONFIG_HOME/garridex-certs; selfsigned.cer is imported nowhere.
set -euo pipefail
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$HOME/.config}"
dir="$XDG_CONFIG_HOME/garridex-certs"
rm -rf "$dir" "$XDG_CONFIG_HOME/.mono"
mkdir -p "$dir"
cd "$dir"
touch index.txt
echo 1000 > serial
cat > ca.cnf <<'EOF'
[ca]
default_ca = test_ca
[test_ca]
database = index.txt
serial = serial
new_certs_dir = .
certificate = ca.pem
private_key = ca.key
default_md = sha256
default_days = 730
default_crl_days = 365
policy = any
preserve = yes
unique_subject = no
crl_extensions = crl_ext
[any]
commonName = supplied
organizationName = optional
title = optional
countryName = optional
[crl_ext]
authorityKeyIdentifier = keyid:always
[sign_ext]
keyUsage = critical,digitalSignature,nonRepudiation
subjectAltName = email:ion.popescu@garridex.test
authorityKeyIdentifier = keyid
[enc_ext]
keyUsage = critical,keyEncipherment,dataEncipherment
authorityKeyIdentifier = keyid
EOF

quiet() { "$@" > /dev/null 2>&1 || { echo "failed: $*" >&2; exit 1; }; }

openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.pem \
    -subj "/CN=GarriDex Test CA/O=GarriDex/C=RO" -addext "keyUsage=critical,keyCertSign,cRLSign" 2> /dev/null
openssl x509 -in ca.pem -outform DER -out ca.cer

# issue NAME SUBJECT EXTENSIONS: NAME.cer, and NAME.pfx with its key in a form Mono reads.
issue() {
    quiet openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "$2"
    quiet openssl ca -batch -config ca.cnf -extensions "$3" -in "$1.csr" -out "$1.pem" -notext
    openssl x509 -in "$1.pem" -outform DER -out "$1.cer"
    openssl pkcs12 -export -in "$1.pem" -inkey "$1.key" -out "$1.pfx" -passout pass:garridex \
        -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
}
issue sign "/CN=Ion Popescu/O=GarriDex SRL/title=Director/C=RO" sign_ext
issue encrypt "/CN=Ion Popescu Criptare/O=GarriDex SRL/C=RO" enc_ext
issue revoked "/CN=Maria Revocata/O=GarriDex SRL/C=RO" sign_ext
issue other "/CN=Andrei Destinatar/O=Alta Firma/C=RO" enc_ext
quiet openssl ca -config ca.cnf -revoke revoked.pem
quiet openssl ca -config ca.cnf -gencrl -out ca.crl.pem
openssl crl -in ca.crl.pem -outform DER -out ca.crl

openssl req -x509 -newkey rsa:2048 -nodes -days 730 -keyout selfsigned.key -out selfsigned.pem \
    -subj "/CN=Necunoscut/C=RO" -addext "keyUsage=digitalSignature,nonRepudiation" 2> /dev/null
openssl x509 -in selfsigned.pem -outform DER -out selfsigned.cer

for name in sign encrypt revoked; do
    quiet certmgr -add -c My "$name.cer"
    quiet certmgr -importKey -c -p garridex My "$name.pfx"
done
# certmgr knows only its own store names: OTHER is a folder of the same layout.
mkdir -p "$XDG_CONFIG_HOME/.mono/certs/OTHER"
cp other.cer "$XDG_CONFIG_HOME/.mono/certs/OTHER/"
quiet certmgr -add -c Trust ca.cer
quiet certmgr -add -c CA ca.cer
quiet certmgr -add -crl CA ca.crl
echo "certificates set up in $XDG_CONFIG_HOME/.mono/certs"
