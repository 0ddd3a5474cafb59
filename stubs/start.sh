#!/usr/bin/env bash
# The README's start command: builds selleLia and its stand-ins, points every address setting at this
# machine, and runs the program under Xvfb with a tray host (trayer), with the stand-ins in reach.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh
dotnet build src -v q -nologo
dotnet build stubs/StandIns -v q -nologo
# The stand-in cloud and relay (stubs/StandIns) runs beside the program and stops with it.
dotnet stubs/StandIns/bin/Debug/net10.0/StandIns.dll --urls http://127.0.0.1:18080 &
trap 'kill $! 2>/dev/null' EXIT
export PRIDANOR_CLOUD_GATEWAY=http://127.0.0.1:18080
export PRIDANOR_CLOUD_AUTH=http://127.0.0.1:18080/auth/v1
export PRIDANOR_RELAY_URL=http://127.0.0.1:18080
export PRIDANOR_GATEWAY_PROBE=127.0.0.1
export PRIDANOR_INTERNET_PROBE=127.0.0.1
stubs/env.sh xvfb-run -a -s "-screen 0 1280x900x24" ${XVFB_AUTH_FILE:+-f "$XVFB_AUTH_FILE"} bash -c \
  'echo "selleLia display: $DISPLAY"; trayer --edge top --align right --widthtype pixel --width 120 --height 32 & exec mono src/bin/Debug/net48/SelleLia.exe'
