#!/bin/sh
# Stand-in for the local network: a network namespace with only loopback, multicast on and routed
# to it, so that the link's mDNS never leaves this machine. Made when missing; runs the command in it.
ns=tailfeather
ip netns list | grep -qw $ns || {
  ip netns add $ns && ip -n $ns link set lo up multicast on && ip -n $ns route add 224.0.0.0/4 dev lo
} || exit 1
exec ip netns exec $ns "$@"
