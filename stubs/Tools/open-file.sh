#!/bin/sh
# Stand-in for the system's "open with the default program", which this machine lacks: it reports the file it was given,
# and fails when there is no such file.
[ -e "$1" ] || { echo "no such file: $1" >&2; exit 1; }
echo "opened $1"
