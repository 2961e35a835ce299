#!/usr/bin/env bash
# Builds the patcher and the stand-ins, serves stubs/served (with the stand-in game as Ixnodex.exe
# and config.exe) from the stand-in patch server on 127.0.0.1, lays out a game folder holding
# Patcher.exe with its config pointed at that server, and starts the patcher from that folder.
# Usage: bash stubs/start.sh [PORT] [GAME_FOLDER]
set -e
cd "$(dirname "$0")/.."
port=${1:-8123}
game=${2:-$(mktemp -d)/game}
for p in src stubs/PatchServer stubs/Game; do dotnet build "$p" -c Release -o "out/$p" -v q -nologo; done

served=$(mktemp -d)
cp -r stubs/served/. "$served"
cp out/stubs/Game/Game.exe "$served/Ixnodex.exe"
cp out/stubs/Game/Game.exe "$served/config.exe"
mono out/stubs/PatchServer/PatchServer.exe "$served" "$port" &
server=$!
trap 'kill $server' EXIT

mkdir -p "$game"
cp -r out/src/Patcher.exe out/src/Patcher.exe.config out/src/*.dll out/src/langs "$game"
sed -i "s|http://patcher.example/|http://127.0.0.1:$port/|" "$game/Patcher.exe.config"
echo "Game folder: $game"
cd "$game"
xvfb-run -a mono Patcher.exe
