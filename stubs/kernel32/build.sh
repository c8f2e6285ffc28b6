#!/usr/bin/env bash
# Builds the kernel32 stand-in, libkernel32.so, beside this script.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c -ldl
