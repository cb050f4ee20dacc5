# Общата част на start.sh и test.sh (чете се с „.“): сглобява заместителите, пуска сървъра за
# обновления и SQL Server-заместителя и ги спира на излизане. Какво записват — в $PREP_STUBS_VAR.
STUBS=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export PREP_STUBS_VAR="${PREP_STUBS_VAR:-$STUBS/var}"
B="$STUBS/var/build"
mkdir -p "$B" "$PREP_STUBS_VAR"
export PATH="$STUBS/bin:$PATH:$HOME/.dotnet/tools"
export MONO_REGISTRY_PATH="$PREP_STUBS_VAR/registry" MONO_IOMAP=all
# SqlClient на Mono прави Windows удостоверяването си през GSSAPI: gss-ntlmssp чете акаунта оттук.
export NTLM_USER_FILE="$PREP_STUBS_VAR/ntlm-users"
echo "$(hostname | tr a-z A-Z):$(id -un):parola-za-zamestitelya" > "$NTLM_USER_FILE"

gcc -shared -fPIC -O2 -Wl,-z,nodelete -o "$B/libkernel32.so" "$STUBS/kernel32.c" -lpthread || exit 1
for p in UpdateServer:System.Web.Extensions Installer: SqlServer:; do
    n=${p%%:*}; r=${p#*:}
    [ "$B/$n.exe" -nt "$STUBS/$n.cs" ] || mcs -nologo -out:"$B/$n.exe" ${r:+-r:$r} "$STUBS/$n.cs" || exit 1
done

wait_port() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.1; done; echo "порт $1 не тръгна" >&2; return 1; }
mono "$B/UpdateServer.exe" "$STUBS" "$PREP_STUBS_VAR" "$B/Installer.exe" 8765 >> "$PREP_STUBS_VAR/update-server.out" 2>&1 &
STUB_PIDS="$!"
mono "$B/SqlServer.exe" "$STUBS" "$PREP_STUBS_VAR" >> "$PREP_STUBS_VAR/sql-server.out" 2>&1 &
STUB_PIDS="$STUB_PIDS $!"
trap 'kill $STUB_PIDS 2>/dev/null' EXIT
wait_port 8765 && wait_port 1433 || exit 1
