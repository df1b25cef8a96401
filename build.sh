#!/usr/bin/env bash
# Builds everything; "./build.sh test" then runs the tests under Mono inside the private network namespace.
set -euo pipefail
cd "$(dirname "$0")"
for lib in user32 kernel32; do gcc -shared -fPIC -O2 -o stubs/win32/lib$lib.so stubs/win32/win32.c -lX11; done
gcc -DCLIP_MAIN -O2 -o stubs/win32/clip stubs/win32/win32.c -lX11
dotnet build tests -nologo -v quiet
[ "${1:-}" = test ] || exit 0
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
export LD_LIBRARY_PATH=$PWD/stubs/win32 TAILFEATHER_CLIPBOARD=$(mktemp -d)
stubs/netns.sh mono "$runner" tests/bin/Debug/net48/Tailfeather.Tests.dll -parallel none | tee /tmp/tailfeather-tests.log
code=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/tailfeather-tests.log |
  while read -r total errors failed skipped; do echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; done
exit "$code"
