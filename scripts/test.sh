#!/usr/bin/env bash
# Starts MariaDB and loads the schema, starts the SMS provider stand-in, then builds the
# service and runs its tests under Mono (one run at a time on this machine).
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p .run
exec 9>.run/test.lock
flock 9
bash scripts/db.sh
bash scripts/provider.sh
dotnet test tests/MessageApi.Tests "$@" 9>&-
