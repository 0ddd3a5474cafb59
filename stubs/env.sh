#!/usr/bin/env bash
# Runs a command with the stand-ins of stubs/ in reach: stubs/bin first on PATH, stubs/native on
# LD_LIBRARY_PATH for Mono's native libraries, and Mono's path mapping for Windows-style paths.
here=$(cd "$(dirname "$0")" && pwd)
export PATH="$here/bin:$PATH" LD_LIBRARY_PATH="$here/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
exec "$@"
