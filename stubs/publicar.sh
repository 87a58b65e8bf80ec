#!/usr/bin/env bash
# Stand-in for the publishing side of the update server: builds the stand-in
# game, zips it inside one top folder and writes DIR/versao.json for it.
# Usage: stubs/publicar.sh DIR VERSION   (then serve DIR, e.g. python3 -m http.server)
set -e
dir=$1; versao=$2
[ -n "$dir" ] && [ -n "$versao" ] || { echo "uso: $0 DIR VERSAO" >&2; exit 2; }
tmp=$(mktemp -d)
mkdir -p "$tmp/STFU" "$dir"
mcs -out:"$tmp/STFU/STFU.exe" "$(dirname "$0")/Jogo.cs"
arquivo="stfu-$versao.zip"
(cd "$tmp" && python3 -m zipfile -c "$arquivo" STFU)
mv "$tmp/$arquivo" "$dir/$arquivo"
rm -rf "$tmp"
sha=$(sha256sum "$dir/$arquivo" | cut -d' ' -f1)
printf '{ "versao": "%s", "arquivo": "%s", "sha256": "%s" }\n' "$versao" "$arquivo" "$sha" > "$dir/versao.json"
