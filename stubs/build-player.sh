#!/bin/sh
# Lays out a player build of the launcher as Unity would, with the stand-in player as its
# executable: build/<rid>/PVP4EVERLauncher.exe (no .exe off Windows) beside PVP4EVERLauncher_Data
# with Managed/Assembly-CSharp.dll, app.info, StreamingAssets and Resources, and empty placeholders
# for the engine's files that ValidateInstallation checks. Usage: stubs/build-player.sh [rid]
set -e
rid=${1:-win-x64}
root=$(cd "$(dirname "$0")/.." && pwd)
out="$root/build/$rid"
data="$out/PVP4EVERLauncher_Data"
rm -rf "$out"
dotnet publish "$root/stubs/UnityPlayer" -c Release -r "$rid" --self-contained -p:PublishSingleFile=true \
  -p:IncludeAllContentForSelfExtract=true -o "$out"
for player in "$out"/UnityPlayer*; do mv "$player" "$out/PVP4EVERLauncher${player##*/UnityPlayer}"; done
dotnet build "$root/src" -c Release -o "$root/build/obj-$rid"
mkdir -p "$data/Managed" "$data/StreamingAssets"
cp "$root/build/obj-$rid/Assembly-CSharp.dll" "$data/Managed/"
rm -rf "$root/build/obj-$rid" "$out"/*.pdb
cp -r "$root/src/StreamingAssets/." "$data/StreamingAssets/"
cp -r "$root/src/Resources" "$data/"
printf 'DRAVAFEN\nPVP4EVER Launcher' > "$data/app.info"
: > "$out/UnityPlayer.dll"
: > "$data/globalgamemanagers"
echo "$out"
