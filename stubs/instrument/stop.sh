#!/usr/bin/env bash
# stop.sh of the instrument stand-in (stubs/instrument): ends what start.sh started. The pid files of
# its sshd and its SAPI responder name the stand-in's private mount namespace; every process in that
# namespace (sshd, its sessions, the SAPI responder) is ended, and nothing outside it.
HERE=$(cd "$(dirname "$0")" && pwd)
S=$HERE/run/fs/run/standin ns=
for f in "$S/sshd.pid" "$S/state/sapi.pid"; do
  p=$(cat "$f" 2> /dev/null) || continue
  grep -qa 'sshd\|sapi_responder' "/proc/$p/cmdline" 2> /dev/null && ns=$(readlink "/proc/$p/ns/mnt") && break
done
[ -n "$ns" ] && [ "$ns" != "$(readlink /proc/self/ns/mnt)" ] || exit 0
members() { for p in /proc/[0-9]*; do [ "$(readlink "$p/ns/mnt" 2> /dev/null)" = "$ns" ] && echo "${p#/proc/}"; done; }
kill $(members) 2> /dev/null
for _ in $(seq 50); do [ -z "$(members)" ] && break; sleep 0.1; done
kill -9 $(members) 2> /dev/null
rm -f "$S/sshd.pid" "$S/state/sapi.pid"
exit 0
