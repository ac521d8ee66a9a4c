#!/usr/bin/env bash
# Stand-in for the game's release feed: packs the client stand-in under both names into one zip,
# describes it in latest.json (name and SHA-256) and serves it on 127.0.0.1 at the port of
# src/Update-Eldcores.settings.
set -e
cd "$(dirname "$0")"
rm -rf feed && mkdir -p feed/package
mcs -out:feed/package/Eldcores_DX.exe EldcoresClient.cs
cp feed/package/Eldcores_DX.exe feed/package/Eldcores_OpenGL.exe
(cd feed/package && python3 -m zipfile -c ../Eldcores.zip Eldcores_DX.exe Eldcores_OpenGL.exe)
printf '{"package": "Eldcores.zip", "sha256": "%s"}\n' "$(sha256sum feed/Eldcores.zip | cut -d' ' -f1)" > feed/latest.json
port=$(sed -n 's|^FeedUrl=http://127.0.0.1:\([0-9]*\)/.*|\1|p' ../src/Update-Eldcores.settings)
exec python3 -m http.server --bind 127.0.0.1 --directory feed "$port"
