#!/usr/bin/env bash
# The project's network namespace: runs a command inside a fresh network namespace of its own
# (lo up, a veth pair with v0 = 192.0.2.1/24), so that nothing it broadcasts or sends to the
# instrument stand-in leaves it, then removes the namespace. Needs root and iproute2.
set -u
ns="prsetup2-$$-$RANDOM"
ip netns add "$ns" || exit 1
trap 'ip netns del "$ns"' EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip link add v0 type veth peer name v1
ip netns exec "$ns" ip addr add 192.0.2.1/24 dev v0
ip netns exec "$ns" ip link set v0 up
ip netns exec "$ns" ip link set v1 up
ip netns exec "$ns" "$@"
rc=$?
exit $rc
