#!/usr/bin/env bash
# Старт на програмата с заместителите: stubs/start.sh [аргументи на програмата].
# Сглобява я с -p:Stubs=true, пуска заместителите (stubs/up.sh), слага stubs/bin първо в PATH и
# я пуска под Mono — на текущия дисплей или под Xvfb.
. "$(dirname "$0")/up.sh"
dotnet build "$STUBS/../src" -p:Stubs=true -nologo -v q -clp:ErrorsOnly || exit 1
EXE="$STUBS/../src/bin/Debug/net48/Podgotvitelyat.exe"
if [ -n "$DISPLAY" ]; then mono "$EXE" "$@"; else xvfb-run -a mono "$EXE" "$@"; fi
