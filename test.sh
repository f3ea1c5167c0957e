#!/usr/bin/env bash
# Prepares the relay stand-in's certificate and host names, runs the tests.
set -e
cd "$(dirname "$0")"
bash stubs/relay/start.sh --setup-only
# Settings and logs of the program under test go to a scratch folder.
export XDG_DATA_HOME="$(mktemp -d)"
# Now and then (about one run in twelve here) Mono's first X connection in the test process is
# dropped while it starts, and every window test of that run fails with "Could not open display";
# such a run is done once more. Any other failure stands.
log="$(mktemp)"
for try in 1 2; do
    rc=0
    xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests/CalroZo.Tests >"$log" 2>&1 || rc=$?
    if [ "$try" = 1 ] && [ "$rc" != 0 ] && grep -q "Could not open display" "$log"; then
        echo "Mono could not open the X display; running the tests once more."
        continue
    fi
    cat "$log"
    exit "$rc"
done
