#!/bin/bash
# Links the macOS command stand-ins in bin/ to where the agent runs them (absolute macOS paths,
# else /usr/local/bin). For runs and tests on Linux only; run as root.
set -e
bin="$(cd "$(dirname "$0")/bin" && pwd)"
for tool in "$bin"/*; do
  name=$(basename "$tool")
  case "$name" in
    system_profiler) target=/usr/sbin/$name ;;
    dscl) target=/usr/bin/$name ;;
    # Only where this machine has no sudo of its own.
    sudo) [ -e /usr/bin/sudo ] && continue; target=/usr/local/bin/$name ;;
    *) target=/usr/local/bin/$name ;;
  esac
  ln -sf "$tool" "$target"
done
