#!/usr/bin/env bash
# Builds the program and starts it under Mono, handing on its arguments (so "--set 1" is the
# silent command line). The registry stand-in is copied to .registry on the first start only, so
# a mode written in one start is still there at the next, as after a restart; delete .registry to
# return to the factory state.
set -e
here=$(cd "$(dirname "$0")" && pwd)
# The build's own output is shown only when it fails.
if ! build=$(dotnet build "$here/src" -c Release -nologo -v q 2>&1); then
    echo "$build" >&2
    exit 1
fi
if [ ! -d "$here/.registry" ]; then
    cp -r "$here/stubs/registry" "$here/.registry"
fi
export MONO_REGISTRY_PATH="$here/.registry"
exec mono "$here/src/bin/Release/net48/MidiApiModeSwitcher.exe" "$@"
