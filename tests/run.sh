#!/bin/bash
# The README's test command: starts the services, builds everything, and runs the tests under a
# display (Xvfb with a window manager, so that full-screen dialogs are full screen) with the
# Windows-path shim preloaded, as the programs are started.
set -e
cd "$(dirname "$0")/.."
bash stubs/services.sh
dotnet build MelmeRen.sln
export MONO_IOMAP=all LD_PRELOAD=$PWD/bin/winpaths.so PATH=$PWD/stubs/bin:$PATH
xvfb-run -a -s "-screen 0 1280x1024x24" bash -c 'openbox & sleep 1; dotnet test tests/Tests.csproj --no-build'
