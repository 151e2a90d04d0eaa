# Sourced by the start and test commands: points updates.example, launcher.example and
# kronoson.example at this machine, makes once per machine a self-signed certificate for them
# that Mono trusts (in $STAND_IN_CERTS), builds the user32 and game client stand-ins into
# stubs/run, and sets the environment that the launcher needs under Mono.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export STAND_IN_CERTS=$HOME/.config/launcher-stand-ins
mkdir -p "$stubs/run" "$STAND_IN_CERTS"
grep -q ' updates.example ' /etc/hosts || echo '127.0.0.1 updates.example launcher.example kronoson.example' >> /etc/hosts
if [ ! -f "$STAND_IN_CERTS/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example \
    -addext 'subjectAltName=DNS:updates.example,DNS:launcher.example,DNS:kronoson.example' \
    -keyout "$STAND_IN_CERTS/key.pem" -out "$STAND_IN_CERTS/cert.pem" 2>/dev/null
  cert-sync --user "$STAND_IN_CERTS/cert.pem" >/dev/null
fi
gcc -shared -fPIC -o "$stubs/run/libuser32.so" "$stubs/user32.c" -lX11
mcs -nologo -out:"$stubs/run/LansaNor.exe" "$stubs/Jogo.cs"
export MONO_IOMAP=all LD_LIBRARY_PATH="$stubs/run${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$stubs/path:$PATH"
