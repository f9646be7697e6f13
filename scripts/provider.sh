#!/usr/bin/env bash
# Starts the SMS provider stand-in (stubs/provider.py) on 127.0.0.1:8085 unless it answers.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p .run
if ! curl -s -o /dev/null http://127.0.0.1:8085/ 2>/dev/null; then
  nohup python3 stubs/provider.py 127.0.0.1 8085 .run/provider >.run/provider.log 2>&1 9>&- &
  for _ in $(seq 20); do curl -s -o /dev/null http://127.0.0.1:8085/ && break; sleep 0.5; done
fi
