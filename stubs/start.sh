#!/usr/bin/env bash
# Builds the native stand-ins and starts the stand-in servers the tests and runs need, on 127.0.0.1.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/kernel32/build.sh"
bash "$here/FddUtils/build.sh"
bash "$here/PelneroDB/start.sh"
bash "$here/OpenDentalDB/start.sh"
bash "$here/EaglesoftDB/start.sh"
bash "$here/PracticeWorksDB/start.sh"
