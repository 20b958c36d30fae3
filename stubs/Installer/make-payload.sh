#!/usr/bin/env bash
# Stand-in plugin file: builds an empty assembly with the given file version, which
# FileVersionInfo reads as the installed plugin's version.
# Usage: make-payload.sh <output file> <version, such as 1.3>
set -euo pipefail
out=$1 version=$2
src=$(mktemp --suffix=.cs)
trap 'rm -f "$src"' EXIT
printf '[assembly: System.Reflection.AssemblyFileVersion("%s.0.0")]\n' "$version" > "$src"
mcs -nologo -target:library -out:"$out" "$src"
