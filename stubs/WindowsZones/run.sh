#!/usr/bin/env bash
# Stand-in for Windows' time-zone ids on Linux: the code names time zones by their Windows ids ("Pacific Standard
# Time"), which Mono on Linux finds only as files of those names in its zone folder (the environment variable TZDIR).
# Makes a folder holding the system's zones plus a link of each Windows id of windows-zones.tsv to its IANA zone,
# then runs the given command with TZDIR pointing at it.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
system=/usr/share/zoneinfo
zones=/tmp/forms-zoneinfo
if [ ! -e "$zones/Pacific Standard Time" ]; then
    mkdir -p "$zones"
    for zone in "$system"/*; do
        ln -sfn "$zone" "$zones/"
    done
    grep -v '^#' "$here/windows-zones.tsv" | while IFS=$'\t' read -r windows iana; do
        if [ -e "$system/$iana" ]; then ln -sfn "$system/$iana" "$zones/$windows"; fi
    done
fi
export TZDIR="$zones"
exec "$@"
