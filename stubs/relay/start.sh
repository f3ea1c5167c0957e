# Stand-in for the vendor's relay server (a test/dev replacement, not the real one): build, certificate, hosts, run.
# Usage: bash stubs/relay/start.sh [--setup-only]   (run as root: binds 443, edits /etc/hosts)
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
data="$here/data"
exe="$here/bin/Release/net48/relay.exe"
setup_only=0
args=()
for a in "$@"; do
  if [ "$a" = "--setup-only" ]; then setup_only=1; else args+=("$a"); fi
done
mkdir -p "$data"

# Build when the exe is missing or a source is newer than it.
if [ ! -f "$exe" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
  if ! out="$(dotnet build "$here/Relay.csproj" -c Release -nologo -v q 2>&1)"; then
    echo "$out" >&2
    echo "relay build failed" >&2
    exit 1
  fi
  touch "$exe"
fi

# Self-signed certificate for both relay names; the .pfx uses legacy PBE so Mono can read it.
new_cert=0
if [ ! -f "$data/relay.crt" ] || [ ! -f "$data/relay.key" ] || [ ! -f "$data/relay.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 \
    -keyout "$data/relay.key" -out "$data/relay.crt" \
    -subj "/CN=relay.vendor.example" \
    -addext "subjectAltName=DNS:relay.vendor.example,DNS:relay2.vendor.example" \
    -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
  openssl pkcs12 -export -out "$data/relay.pfx" -inkey "$data/relay.key" -in "$data/relay.crt" \
    -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  new_cert=1
fi

# Mono trust for the current user: cert-sync stores certificates as PEM under the user's Trust folder.
# It makes the user's store hold just the given list; an older certificate of the same name (another
# checkout's) has the same file name and is removed after the new one is written, so sync until it stays.
trust="$HOME/.config/.mono/new-certs/Trust"
body="$(sed -n '2p' "$data/relay.crt")"
for try in 1 2 3; do
  if [ "$new_cert" = 0 ] && grep -rqsF -- "$body" "$trust"; then break; fi
  cert-sync --quiet --user "$data/relay.crt" >/dev/null
  new_cert=0
done

# Both relay names resolve to this machine.
for name in relay.vendor.example relay2.vendor.example; do
  if ! grep -qE "^[^#]*[[:space:]]$name([[:space:]]|\$)" /etc/hosts; then
    echo "127.0.0.1 $name" >> /etc/hosts
  fi
done

if [ "$setup_only" = 1 ]; then
  echo "relay setup done: $exe, data $data"
  exit 0
fi
exec mono "$exe" --data "$data" --firms "$here/firms.json" "${args[@]}"
