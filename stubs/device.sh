#!/usr/bin/env bash
# Stand-in for the AP device: runs a command (default: the built AP program) under bubblewrap with
# the board's files laid in a run folder ($RUN, default run/ beside stubs/, ignored by git):
#   /dev/tty<name>    a socat pty for each serial port of TYPE and ttyS1 (BLE); its other end is $RUN/ports/<name>
#   /sys/class/gpio   gpioN/{direction,value} files, the reset pins at their default levels
#   /root/estation (both appsettings, Server at 127.0.0.1:$MQTT_PORT), /root/logs, /root/firmware,
#   /root/update, /root/watchdog, /etc/network, /etc/ntp.conf*, /tmp
#   the watchdog: socat on /tmp/ipc_socket, appending what it gets to $RUN/ipc.log
#   reboot:       a script on PATH that appends a line to $RUN/reboot.log
# Nothing outside $RUN changes on the machine.
# Usage: stubs/device.sh TYPE [command...]
set -eu
type=${1:?usage: device.sh TYPE [command...]}
shift
repo=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN:-$repo/run}
rm -rf "$run" && mkdir -p "$run"/{ports,dev,bin,gpio,tmp,etc/network,root/{estation,logs,firmware,update,watchdog}}
run=$(cd "$run" && pwd)

case $type in
  AP04) ports="S0 S1 S2" ;;
  AP05|AP05DEV) ports="sWK0 sWK1 S0 S4 S1" ;;
  *) ports="S1" ;;
esac
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
binds=()
for name in $ports; do
  socat PTY,link="$run/dev/tty$name",raw,echo=0 PTY,link="$run/ports/$name",raw,echo=0 & pids+=($!)
  while [[ ! -e $run/dev/tty$name || ! -e $run/ports/$name ]]; do sleep 0.1; done
  # hold both ends open so that socat outlives each opener
  exec {fd}<>"$run/dev/tty$name" {fd2}<>"$run/ports/$name"
  binds+=(--dev-bind "$(readlink -f "$run/dev/tty$name")" "/dev/tty$name")
done
socat -u UNIX-LISTEN:"$run/tmp/ipc_socket",fork OPEN:"$run/ipc.log",creat,append & pids+=($!)

# pins of all types: reset pins 3, 63 (high) and 6 (low); LEDs, display
for pin in 3 6 11 12 18 19 63 106 113 114 117; do
  mkdir -p "$run/gpio/gpio$pin" && echo in >"$run/gpio/gpio$pin/direction" && echo 0 >"$run/gpio/gpio$pin/value"
done
echo 1 >"$run/gpio/gpio3/value" && echo 1 >"$run/gpio/gpio63/value" && : >"$run/gpio/export" && : >"$run/gpio/unexport"

printf '#!/bin/sh\necho "reboot $(date +%%T)" >>"%s/reboot.log"\n' "$run" >"$run/bin/reboot" && chmod +x "$run/bin/reboot"
sed 's/"Server": ""/"Server": "127.0.0.1:'"${MQTT_PORT:-1883}"'"/' "$repo/src/appsettings.Default.json" >"$run/root/estation/appsettings.Default.json"
cp "$run/root/estation/appsettings.Default.json" "$run/root/estation/appsettings.json"
printf 'auto lo\niface lo inet loopback\n\nauto eth0\niface eth0 inet dhcp\n' >"$run/etc/network/interfaces.default"
cp "$run/etc/network/interfaces.default" "$run/etc/network/interfaces"
printf 'server 127.0.0.1 iburst\n' >"$run/etc/ntp.conf.default" && cp "$run/etc/ntp.conf.default" "$run/etc/ntp.conf"

args=(--ro-bind / / --dev /dev --dev-bind /dev/pts /dev/pts --proc /proc --unshare-pid --die-with-parent
  --bind "$run/tmp" /tmp --bind "$repo" "$repo" --bind "$run" "$run" --chdir "$PWD"
  --tmpfs /sys/class --ro-bind /sys/class/net /sys/class/net --bind "$run/gpio" /sys/class/gpio
  --tmpfs /root --tmpfs /etc)
for f in /etc/*; do
  [[ $f == /etc/network || $f == /etc/ntp.conf* ]] && continue
  if [[ -L $f ]]; then args+=(--symlink "$(readlink "$f")" "$f"); else args+=(--ro-bind "$f" "$f"); fi
done
for d in /root/.nuget /root/.dotnet; do [[ -e $d ]] && args+=(--ro-bind "$d" "$d"); done
for d in estation logs firmware update watchdog; do args+=(--bind "$run/root/$d" "/root/$d"); done
args+=(--bind "$run/etc/network" /etc/network --bind "$run/etc/ntp.conf" /etc/ntp.conf
  --bind "$run/etc/ntp.conf.default" /etc/ntp.conf.default --setenv RUN "$run" --setenv PATH "$run/bin:$PATH")

[[ $# -gt 0 ]] || set -- "$repo/src/bin/Debug/net10.0/eStation" "$type"
bwrap "${args[@]}" "${binds[@]}" "$@"
