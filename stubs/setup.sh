#!/usr/bin/env bash
# Installs what the tests and the FTP server stand-in need (run as root; safe to run again):
# Mono to run the net48 build, pyftpdlib for stubs/ftp_server.py, and a self-signed certificate
# for "localhost" that Debian's store, and through ca-certificates-mono Mono's store, trust.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-devel ca-certificates-mono python3-pyftpdlib python3-openssl
lCert=/usr/local/share/ca-certificates/egftp-localhost.crt
lKey=/etc/ssl/private/egftp-localhost.key
if [ ! -f "$lCert" ] || [ ! -f "$lKey" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout "$lKey" -out "$lCert"
    update-ca-certificates
fi
