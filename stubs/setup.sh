#!/usr/bin/env bash
# Makes a clean Debian machine ready to build, test and run the client: Mono with Windows Forms
# (libgdiplus), Xvfb for its windows, and the stand-ins for the Windows desktop and the service.
set -euo pipefail

packages=(mono-devel libgdiplus xvfb xauth ca-certificates-mono gcc openssl curl)
missing=()
for package in "${packages[@]}"; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# The Windows desktop stand-in: libuser32.so, which Mono loads for user32.dll through LD_LIBRARY_PATH.
stubs=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$stubs/user32/libuser32.so" "$stubs/user32/user32.c"

# The wallpaper service stand-in answers at https://torbetec.example, the only address the client calls:
# the name points at this machine, a self-signed certificate for it is trusted by Mono, and the
# stand-in runs on 127.0.0.1:443 in the background until it answers.
server="$stubs/WallpaperServer"
grep -q '[[:space:]]torbetec\.example$' /etc/hosts || echo "127.0.0.1 torbetec.example" >> /etc/hosts
mkdir -p "$server/certs"
if [ ! -f "$server/certs/torbetec.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=torbetec.example" \
        -addext "subjectAltName=DNS:torbetec.example" \
        -keyout "$server/certs/torbetec.key" -out "$server/certs/torbetec.pem" 2>/dev/null
fi
# Mono's store names a certificate by its subject's hash: one from an earlier checkout has the same
# name, and cert-sync, dropping it, would drop the new one with it.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -subject_hash -noout -in "$server/certs/torbetec.pem").0"
cert-sync --quiet --user "$server/certs/torbetec.pem" >/dev/null

answers() { curl -s -o /dev/null --cacert "$server/certs/torbetec.pem" https://torbetec.example/api/client/update/latest; }
if ! answers; then
    dotnet build "$server" -o "$server/bin/stand-in" -v q -nologo >/dev/null
    (cd "$server"
        nohup dotnet bin/stand-in/WallpaperServer.dll --urls https://127.0.0.1:443 \
        --CertificatePath=certs/torbetec.pem --CertificateKeyPath=certs/torbetec.key >server.log 2>&1 &
        echo $! >server.pid)
    for _ in $(seq 60); do answers && break; sleep 1; done
    answers || { cat "$server/server.log"; echo "the wallpaper service stand-in did not start" >&2; exit 1; }
fi
