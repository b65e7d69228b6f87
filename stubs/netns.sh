#!/bin/bash
# Makes the test network of the device jobs, so that the program's broadcasts never leave this
# machine: two network namespaces joined by a veth pair, the PC (cm-pc, 198.51.100.1/24) and the
# devices (cm-dev, 198.51.100.2/24, answering every address of 198.51.100.128/25 but no ping), and
# starts the device stand-in (stubs/device) in cm-dev, with its files in stubs/device/files.
# Use, as root: stubs/netns.sh up | down. Then run the program and the tests with
# "ip netns exec cm-pc ...".
set -e
cd "$(dirname "$0")"
down() {
    [ -f device/standin.pid ] && kill "$(cat device/standin.pid)" 2>/dev/null || true
    rm -f device/standin.pid
    ip netns del cm-pc 2>/dev/null || true
    ip netns del cm-dev 2>/dev/null || true
    return 0
}
case "$1" in
up)
    down
    dotnet build device/DeviceStandIn.csproj -c Release -o device/bin/out >/dev/null
    ip netns add cm-pc
    ip netns add cm-dev
    ip link add cm-veth0 type veth peer name cm-veth1
    ip link set cm-veth0 netns cm-pc
    ip link set cm-veth1 netns cm-dev
    ip -n cm-pc addr add 198.51.100.1/24 dev cm-veth0
    ip -n cm-dev addr add 198.51.100.2/24 dev cm-veth1
    for ns in cm-pc cm-dev; do
        ip -n $ns link set lo up
    done
    ip -n cm-pc link set cm-veth0 up
    ip -n cm-dev link set cm-veth1 up
    ip -n cm-dev route add local 198.51.100.128/25 dev lo table local
    ip netns exec cm-dev sysctl -qw net.ipv4.icmp_echo_ignore_all=1
    rm -rf device/files
    ip netns exec cm-dev dotnet device/bin/out/DeviceStandIn.dll device/cards device/files admin secret 198.51.100.1 >device/standin.log 2>&1 &
    echo $! >device/standin.pid
    sleep 2
    ;;
down)
    down
    ;;
esac
