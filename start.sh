#!/usr/bin/env bash
# Starts the launcher as a user runs it, on a sample release made with the stand-ins in stubs/: builds
# the launcher and the stand-in game, publishes that game and two small files into sample/PatchFeed,
# starts the stand-in admission server on loopback, copies only TelbeRia.exe into the fresh game folder
# sample/Game and runs it under Mono. The admission server stops when the launcher ends.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q TelbeRia.csproj
dotnet build -nologo -v q stubs/DalriVia.csproj
rm -rf sample
mkdir -p sample/files/data sample/Game
cp stubs/bin/Debug/net48/DalriVia.exe sample/files/
echo "A sample map." > sample/files/data/map.txt
echo "Sample notes." > sample/files/notes.txt
bash stubs/publish.sh sample/files sample/PatchFeed "$(date +%s%N)"
cp bin/Debug/net48/TelbeRia.exe sample/Game/
python3 stubs/admission.py sample/PatchFeed &
trap "kill $!" EXIT
MONO_IOMAP=all mono sample/Game/TelbeRia.exe
