#!/usr/bin/env bash
# Starts the launcher (with its arguments, such as --verificar DIR) with the web, update and game
# server stand-ins running on a copy of stubs/data that also holds the game client stand-in.
set -e
. "$(dirname "$0")/env.sh"
dotnet build "$stubs/../src" -v q -nologo >/dev/null
rm -rf "$stubs/run/data" && cp -r "$stubs/data" "$stubs/run/data"
cp "$stubs/run/LansaNor.exe" "$stubs/run/data/client/files/"
python3 "$stubs/web.py" "$stubs/run/data" "$STAND_IN_CERTS/cert.pem" "$STAND_IN_CERTS/key.pem" & web=$!
python3 "$stubs/game.py" 42 & game=$!
trap 'kill $web $game' EXIT
sleep 1
mono "$stubs/../src/bin/Debug/net48/Launcher.exe" "$@"
