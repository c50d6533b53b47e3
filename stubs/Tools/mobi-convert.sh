#!/bin/sh
# Stand-in for the outside EPUB-to-MOBI converter, which this machine lacks: it writes NAME.mobi beside NAME.epub,
# holding the e-book as given, and fails when the EPUB is missing.
set -e
epub="$1"
[ -f "$epub" ] || { echo "no such EPUB: $epub" >&2; exit 1; }
cp "$epub" "${epub%.epub}.mobi"
echo "converted $epub"
