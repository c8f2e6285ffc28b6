#!/usr/bin/env bash
# Builds the FddUtils stand-in, FddUtils.dll (an ELF shared library), beside this script, and puts a
# copy into partner/, the sample partner package DDPCreateUser is run from.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o FddUtils.dll FddUtils.c -I"$(pg_config --includedir)" -lpq
cp FddUtils.dll partner/FddUtils.dll
