#!/usr/bin/env bash
# Builds the stand-ins of stubs/ (see README): the native libraries that Mono loads through
# LD_LIBRARY_PATH in place of Windows DLLs.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o native/libxinput1_4.so native/xinput1_4.c -lm
gcc -shared -fPIC -O2 -o native/libuser32.so native/user32.c
