#!/bin/sh
# Starts NortaRio here, doing first what Windows and an installation do there: the PTPJobs share
# (a folder with Log, registered in the share list of the Netapi32 stand-in), the two settings
# files in it, and the registry keys of Windows and the robot software.
#   stubs/run.sh -a   in the console, as "NortaRio.exe -a"
#   stubs/run.sh      as a service under mono-service, in the foreground; kill -TERM stops it
# Settings: NORTARIO_STATE (default /tmp/nortario) holds the share (PTPJobs), the share list and
# the registry; NORTARIO_BIN is the build output (default 001_NortaRio/bin/Debug/net48).
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${NORTARIO_STATE:-/tmp/nortario}
bin=${NORTARIO_BIN:-$here/../001_NortaRio/bin/Debug/net48}
share=$state/PTPJobs
bin=$(cd "$bin" && pwd)

export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$state/registry"
export NETAPI_SHARES="$state/shares.txt"
export LD_LIBRARY_PATH="$bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

mkdir -p "$share/Log"
touch "$NETAPI_SHARES"
grep -qi '^PTPJobs	' "$NETAPI_SHARES" || printf 'PTPJobs\t%s\n' "$share" >> "$NETAPI_SHARES"
for f in PTServiceSettings.xml PTAdminSettings.xml; do
    [ -f "$share/$f" ] || cp "$bin/$f" "$share/$f"
done

machine=$MONO_REGISTRY_PATH/LocalMachine/software
mkdir -p "$machine/microsoft/windows/currentversion/uninstall" "$machine/torlafen/fenrolin"
[ -f "$machine/torlafen/fenrolin/values.xml" ] ||
    printf '<values>\n<value name="Type"\ntype="int">1</value>\n</values>\n' > "$machine/torlafen/fenrolin/values.xml"

cd "$bin"
if [ "$1" = "-a" ]; then
    exec mono NortaRio.exe "$@"
fi
exec mono-service --no-daemon -l:"$state/NortaRio.lock" NortaRio.exe "$@"
