#!/bin/bash
# Installs what the programs and tests need on a new Debian machine: Mono (runs the net48
# assemblies, mono-service for the Windows service) and Xvfb (WinForms without a display).
# Safe to run twice.
set -e
need=""
for p in mono-complete xvfb; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y $need
fi
