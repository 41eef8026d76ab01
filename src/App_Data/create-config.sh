#!/bin/sh
# Writes APP_DATA_DIR/Configuration.xml naming the database APP_DATA_DIR/IdP.db (created from schema.sql on first use).
# Usage: create-config.sh APP_DATA_DIR [BASE_URL]
set -e
[ -n "$1" ] || { echo "usage: $0 APP_DATA_DIR [BASE_URL]" >&2; exit 1; }
mkdir -p "$1"
dir=$(cd "$1" && pwd)
cat > "$dir/Configuration.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<Configuration>
  <SqlConfiguration>
    <ConnectionString>Data Source=$dir/IdP.db;Version=3;</ConnectionString>
  </SqlConfiguration>
  <BaseUrl>${2:-http://localhost}</BaseUrl>
</Configuration>
XML
