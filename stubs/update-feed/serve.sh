#!/bin/sh
# Stands in for the update feed's download server: serves this folder's static files
# (releases.json and the installer it names) on loopback. The feed URL is then
# http://127.0.0.1:${1:-8765}/releases.json
cd "$(dirname "$0")" && exec python3 -m http.server --bind 127.0.0.1 "${1:-8765}"
