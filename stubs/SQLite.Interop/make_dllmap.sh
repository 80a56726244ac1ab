#!/usr/bin/env bash
# Part of the stand-in for the native SQLite.Interop.dll (see sqlite_interop.c).
# Usage: make_dllmap.sh <System.Data.SQLite.dll> <output dir> [native library, default ./libSQLite.Interop.so]
# Reads the P/Invoke entry points (scrambled names such as SIdca7c218fe9393fb) of the managed
# System.Data.SQLite.dll with monodis and writes <output dir>/System.Data.SQLite.dll.config: a Mono dllmap
# sending SQLite.Interop.dll to the shim, with one dllentry per entry point naming the real function
# (the shim's *_interop export, or the libsqlite3 function reached through the shim's dependency).
# "./name": Mono looks first beside the assembly, then dlopen()s it relative to the current directory; the
# second matters under xunit, which shadow-copies System.Data.SQLite.dll (and its .config) but not the .so.
set -euo pipefail
dll=$1; out=$2; lib=${3:-./libSQLite.Interop.so}
command -v monodis >/dev/null || { echo "make_dllmap.sh: monodis not found (it comes with mono-complete / mono-utils)" >&2; exit 1; }
mkdir -p "$out"
monodis "$dll" | awk -v lib="$lib" '
/pinvokeimpl \("SQLite.Interop.dll" as "/ {
  match($0, /as "[^"]+"/); entry = substr($0, RSTART + 4, RLENGTH - 5)
  getline sig; sub(/ *\(.*/, "", sig); n = split(sig, w, " "); f = w[n]
  if (entry in seen) next; seen[entry] = 1
  if (f == "sqlite3_bind_uint") f = "sqlite3_bind_int"
  else if (f == "sqlite3_bind_uint64") f = "sqlite3_bind_int64"
  else if (f == "sqlite3_db_filename_bytes") f = "sqlite3_db_filename"
  else if (f ~ /^sqlite3_config_/) f = "sqlite3_config"
  else if (f ~ /^sqlite3_db_config_/) f = "sqlite3_db_config"
  lines = lines sprintf("    <dllentry dll=\"%s\" name=\"%s\" target=\"%s\" />\n", lib, entry, f); count++
}
END {
  if (count == 0) { print "make_dllmap.sh: no SQLite.Interop.dll entry points found" > "/dev/stderr"; exit 1 }
  printf "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!-- Written by make_dllmap.sh: SQLite.Interop.dll -> %s (Mono). -->\n", lib
  printf "<configuration>\n  <dllmap dll=\"SQLite.Interop.dll\" target=\"%s\" os=\"!windows\">\n%s  </dllmap>\n</configuration>\n", lib, lines
}' > "$out/System.Data.SQLite.dll.config.tmp"
mv "$out/System.Data.SQLite.dll.config.tmp" "$out/System.Data.SQLite.dll.config"
