#!/usr/bin/env bash
# Starts MariaDB and loads the schema, starts the SMS provider stand-in, then builds the
# service and runs its tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/db.sh
bash scripts/provider.sh
dotnet test tests/MessageApi.Tests
