#!/usr/bin/env bash
# Setup for the stand-in realm server's https (stubs/Server): maps the realm host name to 127.0.0.1 in /etc/hosts and
# trusts the server's self-signed certificate machine-wide, so the game's code accepts https://HOST:PORT as a real origin.
#   stubs/Server/setup-https.sh [HOST] [CERT.pem]     (defaults: realm.saltrock.test, $TMPDIR/saltrock-realm.pem)
# The server reuses the same certificate file when started with --host HOST --cert CERT.pem; it is created here if missing.
set -euo pipefail
host="${1:-realm.saltrock.test}"
cert="${2:-${TMPDIR:-/tmp}/saltrock-realm.pem}"
here="$(cd "$(dirname "$0")" && pwd)"
sudo=""
[ "$(id -u)" -eq 0 ] || sudo="sudo"

if [ ! -f "$cert" ] || [ ! -f "$cert.key" ]; then
    dotnet run --project "$here" -- --cert-only --host "$host" --cert "$cert"
fi

if ! grep -Eq "^[[:space:]]*127\.0\.0\.1[[:space:]].*\b${host//./\\.}\b" /etc/hosts; then
    # A file without a final newline would glue the entry onto its last line.
    [ -z "$(tail -c1 /etc/hosts)" ] || echo | $sudo tee -a /etc/hosts >/dev/null
    echo "127.0.0.1 $host" | $sudo tee -a /etc/hosts >/dev/null
fi

$sudo mkdir -p /usr/local/share/ca-certificates
$sudo cp "$cert" "/usr/local/share/ca-certificates/$host.crt"
$sudo update-ca-certificates >/dev/null
echo "https ready: $host -> 127.0.0.1, certificate $cert trusted"
