#!/usr/bin/env bash
# Prepares the relay stand-in's certificate and host names, runs the tests.
set -e
cd "$(dirname "$0")"
bash stubs/relay/start.sh --setup-only
# Settings and logs of the program under test go to a scratch folder.
export XDG_DATA_HOME="$(mktemp -d)"
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/CalroZo.Tests
