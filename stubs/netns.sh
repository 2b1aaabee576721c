#!/usr/bin/env bash
# Test network for the Ethernet-settings jobs: two network namespaces joined by a veth pair, so
# that the SDK's UDP broadcast (in rfid-host) reaches the reader stand-in's --udp (in rfid-reader)
# and never leaves this machine. Safe to run again; needs root and iproute2.
set -e
for ns in rfid-host rfid-reader; do
  ip netns list | grep -qw "$ns" || ip netns add "$ns"
  ip -n "$ns" link set lo up
done
if ! ip -n rfid-host link show veth-host >/dev/null 2>&1; then
  ip -n rfid-reader link del veth-reader 2>/dev/null || true
  ip link add veth-host netns rfid-host type veth peer name veth-reader netns rfid-reader
fi
ip -n rfid-host addr replace 10.200.0.1/24 dev veth-host
ip -n rfid-reader addr replace 10.200.0.2/24 dev veth-reader
ip -n rfid-host link set veth-host up
ip -n rfid-reader link set veth-reader up
ip -n rfid-host route replace default dev veth-host
