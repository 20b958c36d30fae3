#!/usr/bin/env bash
# Builds one release for the stand-in plugin server: the payload at the given version, the
# stand-in installer (Installer.cs) carrying it and the key name, signed with osslsigncode and a
# throw-away self-signed certificate (or left unsigned with --unsigned), zipped into
# <releases>/<revit|archicad>/<CAD version>/<plugin version>.zip. With --hang, the installer's
# first run hangs (see Installer.cs).
# Usage: make-release.sh [--unsigned] [--hang] <releases> <revit|archicad> <CAD version> <plugin version> <payload file name> <key name>
set -euo pipefail
sign=1
if [ "$1" = "--unsigned" ]; then sign=0; shift; fi
hang=
if [ "$1" = "--hang" ]; then hang=-d:HANG; shift; fi
releases=$1 cad=$2 cadversion=$3 version=$4 payload=$5 key=$6
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

bash "$here/make-payload.sh" "$work/$payload" "$version"
printf '%s' "$key" > "$work/KeyName"
mcs -nologo -target:exe $hang -out:"$work/unsigned.exe" -resource:"$work/$payload","$payload" \
  -resource:"$work/KeyName",KeyName "$here/Installer.cs"

mkdir -p "$work/zip"
if [ $sign = 1 ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$work/k.pem" -out "$work/c.pem" -subj "/CN=Test" -days 2 2>/dev/null
  osslsigncode sign -certs "$work/c.pem" -key "$work/k.pem" -in "$work/unsigned.exe" -out "$work/zip/Setup.exe" >/dev/null
else
  cp "$work/unsigned.exe" "$work/zip/Setup.exe"
fi

mkdir -p "$releases/$cad/$cadversion"
zipfile=$(cd "$releases/$cad/$cadversion" && pwd)/$version.zip
rm -f "$zipfile"
(cd "$work/zip" && zip -q "$zipfile" Setup.exe)
echo "$zipfile"
