#!/usr/bin/env bash
# Sets up and starts Debian's mumble-server (murmurd), the real voice server, on 127.0.0.1:
#   bash stubs/voice-server.sh DIR PORT     (stop: kill $(cat DIR/murmurd.pid))
# DIR gets a generated CA and a server certificate for 127.0.0.1/localhost, the ini and the
# database. The CA is added to Mono's user trust store (cert-sync --user), so the client's
# certificate check passes unchanged. VOICE_SERVER_PASSWORD, when set, is the server password.
set -euo pipefail
dir=$1 port=$2
mkdir -p "$dir" && cd "$dir" && dir=$PWD
# Each CA gets its own name: Mono finds trusted CAs by name. Mono checks an address host name
# against the DNS names, so 127.0.0.1 is one too.
if [ ! -f server.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=roip-voice-ca-$(openssl rand -hex 8)" -keyout ca.key -out ca.pem 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\n' > san.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out server.pem 2>/dev/null
  cert-sync --user ca.pem >/dev/null
fi
# autobanAttempts=0: every client comes from 127.0.0.1, so the ban on many attempts is off.
cat > murmur.ini <<INI
host=127.0.0.1
port=$port
database=$dir/murmur.sqlite
sslCert=$dir/server.pem
sslKey=$dir/server.key
autobanAttempts=0
serverpassword=${VOICE_SERVER_PASSWORD:-}
INI
chown -R mumble-server: "$dir"
murmurd -ini murmur.ini -fg >murmurd.log 2>&1 &
echo $! > murmurd.pid
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
  kill -0 "$(cat murmurd.pid)" 2>/dev/null || { cat murmurd.log >&2; exit 1; }
  sleep 0.1
done
cat murmurd.log >&2; exit 1
