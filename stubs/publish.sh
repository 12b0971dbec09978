#!/usr/bin/env bash
# Stand-in for the publisher's patch server: turns a folder of game files into a feed folder in the
# form the launcher reads (objects/<sha256> for each file, and release.txt: the base64 signature
# line, then the body it signs), signed with the stand-in publisher key beside this script.
# Usage: publish.sh FILES FEED VERSION [ADMISSION_URL]
set -euo pipefail
files=$1 feed=$2
mkdir -p "$feed/objects"
body=$(mktemp)
printf 'DalriVia\t%s%s\n' "$3" "${4:+$'\t'$4}" > "$body"
(cd "$files" && find . -type f -printf '%P\0' | sort -z) | while IFS= read -r -d '' name; do
    sum=$(sha256sum < "$files/$name" | cut -d' ' -f1)
    cp "$files/$name" "$feed/objects/$sum"
    printf '%s\t%s\t%s\n' "$sum" "$(stat -c %s "$files/$name")" "$name" >> "$body"
done
{ openssl dgst -sha256 -sign "$(dirname "$0")/publisher-key.pem" "$body" | base64 -w0; echo; cat "$body"; } > "$feed/release.txt"
rm "$body"
