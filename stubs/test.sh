#!/usr/bin/env bash
# Сглобяване и тестове: заместителите тръгват на чисто в stubs/var/test, после dotnet test под Xvfb.
export PREP_STUBS_VAR="$(cd "$(dirname "$0")" && pwd)/var/test"
rm -rf "$PREP_STUBS_VAR"
. "$(dirname "$0")/up.sh"
xvfb-run -a dotnet test "$STUBS/../tests" -p:Stubs=true -nologo "$@"
