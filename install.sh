#!/usr/bin/env bash
# Installs what a new Debian machine lacks to build, test and run Quick Support under Mono.
set -e
pkgs="mono-complete xvfb xauth gcc make libx11-dev libxtst-dev openssl"
missing=""
for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
