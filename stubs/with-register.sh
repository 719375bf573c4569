#!/usr/bin/env bash
# Runs a command against the stand-in register, then stops the stand-in:
#   bash stubs/with-register.sh COMMAND [ARGS...]
# It builds the ioctl shim and the stand-in, supplies the MachineGuid that
# CommunicationManager.GetMachineGuid reads (a Mono registry of its own, MONO_REGISTRY_PATH),
# and starts socat with a pseudo-terminal whose library end is linked as $ECR_PORT
# (default /dev/ttyS77, so that SerialPort.GetPortNames lists it) and whose other end is the
# stand-in's standard input and output. COMMAND runs with ECR_PORT, ECR_STATE (where the
# stand-in writes the session key it takes), MONO_REGISTRY_PATH and LD_PRELOAD (the shim) set.
# ECR_SOLD, if the caller sets it, reaches the stand-in as it is: the comma-separated PLU
# numbers (from 0) that hold sales; unset means PLU 5, empty means none.
set -u
cd "$(dirname "$0")/.."
run=$PWD/stubs/.run
mkdir -p "$run"
export ECR_PORT=${ECR_PORT:-/dev/ttyS77}

gcc -shared -fPIC -O2 -o "$run/ioctl_shim.so" stubs/line/ioctl_shim.c -ldl || exit 1
dotnet build stubs/Register -nologo -v q -o "$run/register" >"$run/build.log" || { cat "$run/build.log"; exit 1; }

export MONO_REGISTRY_PATH=$run/registry
guid_dir=$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/cryptography
mkdir -p "$guid_dir"
printf '<values><value name="MachineGuid" type="string">%s</value></values>\n' \
  "$(cat /proc/sys/kernel/random/uuid)" >"$guid_dir/values.xml"

export ECR_STATE=$run
rm -f "$ECR_PORT" "$ECR_STATE/session.key"
socat pty,raw,echo=0,link="$ECR_PORT" EXEC:"mono $run/register/EcrStandIn.exe" 2>"$run/register.log" &
line_pid=$!
for _ in $(seq 300); do grep -qs '^ready' "$run/register.log" && [ -e "$ECR_PORT" ] && break; sleep 0.1; done
[ -e "$ECR_PORT" ] || { echo "with-register: $ECR_PORT did not appear" >&2; kill $line_pid; exit 1; }

LD_PRELOAD=$run/ioctl_shim.so "$@"
status=$?

kill $line_pid 2>/dev/null
wait $line_pid 2>/dev/null
exit $status
