#!/usr/bin/env bash
# Stand-in for the maker's backend: makes its self-signed certificate (localhost, 127.0.0.1 and
# ::1; 127.0.0.1 is also listed as a DNS name, the form in which mono's TLS checks an IP host),
# trusts it for dotnet (system CA store) and for mono (cert-sync), then starts the server in the
# background on https://127.0.0.1:PORT.
#
#   stubs/Server/start.sh [PORT]   start (default port 5443); prints the server URL
#   stubs/Server/start.sh stop     stop the server this script started
#
# EVTAREL_SERVER_DATA names the data folder (default: stubs/Server/data); the certificate, the
# stored data, server.log and server.pid lie there. Trusting the certificate needs root.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data="${EVTAREL_SERVER_DATA:-$here/data}"
mkdir -p "$data"
pidfile="$data/server.pid"

if [ "${1:-}" = "stop" ]; then
    if [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null; then echo "server stopped"; fi
    rm -f "$pidfile"
    exit 0
fi
port="${1:-5443}"

cert="$data/cert.pem"
key="$data/key.pem"
if [ ! -f "$cert" ] || ! openssl x509 -checkend 86400 -noout -in "$cert" >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1,DNS:127.0.0.1" \
        -keyout "$key" -out "$cert" >/dev/null 2>&1
fi

if [ "$(id -u)" = "0" ]; then
    cp "$cert" /usr/local/share/ca-certificates/evtarel-server-standin.crt
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
else
    cat /etc/ssl/certs/ca-certificates.crt "$cert" > "$data/ca-bundle.crt"
    cert-sync --quiet --user "$data/ca-bundle.crt"
    echo "not root: trusted for mono only; for dotnet run with SSL_CERT_FILE=$data/ca-bundle.crt" >&2
fi

if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
    kill "$(cat "$pidfile")"; sleep 1
fi
dotnet build "$here/Server.csproj" -c Release -o "$here/bin/app" -v q -nologo >/dev/null
nohup dotnet "$here/bin/app/EVTAREL.ServerStandIn.dll" --contentRoot "$here" --port "$port" \
    --cert "$cert" --key "$key" --data "$data" >"$data/server.log" 2>&1 &
echo $! > "$pidfile"

for _ in $(seq 1 60); do
    if curl -s --cacert "$cert" -o /dev/null "https://127.0.0.1:$port/schedule"; then
        echo "https://127.0.0.1:$port"
        exit 0
    fi
    sleep 1
done
echo "server did not start; see $data/server.log" >&2
exit 1
