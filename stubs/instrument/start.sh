#!/usr/bin/env bash
# start.sh of the instrument stand-in (stubs/instrument): a plain stand-in for the TEM instrument,
# the small Linux box that the program reaches over SSH/SFTP. It runs Debian's sshd on
# 127.0.0.1:22 (the instrument: admin/admin) and 127.0.0.2:22 (its peer node: root with the password
# of DistributedLinuxSessionFactory.cs; its own /media, see rx-shell), SFTP on, and the SAPI responder on the hosts and ports
# that Sapi.ini names, all in private mount and host name namespaces that see the stand-in's own
# /etc/{passwd,shadow,group}, /etc/systemd/system, /home, /media, /root, /run and /tmp (and a /dev of its own for its serial devices), laid fresh
# from tree/ into run/ at each start; the rest of the machine is read-only in there. Its fake
# commands (commands/) come first on the sessions' PATH. Run as root; returns once all listen.
# Stop it with stop.sh.
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
RUN=$HERE/run R=$HERE/run/fs
[ "$(id -u)" = 0 ] || { echo "start.sh: run as root" >&2; exit 1; }

pkgs=()
[ -x /usr/sbin/sshd ] || pkgs+=(openssh-server)
[ -x /usr/bin/python3 ] || pkgs+=(python3)
command -v unzip >/dev/null || pkgs+=(unzip)
if [ ${#pkgs[@]} -gt 0 ]; then   # Debian's packages; their scripts may not start a service here
  policy=; [ -e /usr/sbin/policy-rc.d ] || { policy=1; printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; }
  DEBIAN_FRONTEND=noninteractive apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${pkgs[@]}" > /dev/null
  [ -z "$policy" ] || rm -f /usr/sbin/policy-rc.d
fi

bash "$HERE/stop.sh" > /dev/null   # ends what an earlier start started
uid=1500; while getent passwd $uid > /dev/null || getent group $uid > /dev/null; do uid=$((uid + 1)); done

# Lay the tree fresh; the host key alone is kept, so that clients keep trusting it.
rm -rf "$R"; mkdir -p "$RUN/keys"
[ -f "$RUN/keys/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -C instrument-standin -f "$RUN/keys/ssh_host_ed25519_key"
cp -r "$HERE/tree" "$R"
for p in "$R"/media/tem/temdata/projects/*/; do mkdir -p "$p/Logs"; done   # an instrument project has a Logs folder (transfer.log goes there on the PC)
S=$R/run/standin
mkdir -p "$R/tmp" "$R/root" "$R/run/sshd" "$R/media/tem/temdata/maps" "$S/state" "$S/log" "$S/keys"
cp -r "$HERE/commands" "$HERE/lib.sh" "$HERE/sapi_responder.py" "$HERE/rx-shell" "$S/"
mkdir -p "$S/rx/media/tem/temdata/projects"; cp -r "$HERE/tree/media/tem/teminstrument" "$S/rx/media/tem/"; cp -r "$HERE/tree/run" "$S/rx/"   # the peer node's own /media and boot partition (rx-shell)
ln -s reboot "$S/commands/poweroff"
cp "$RUN/keys/ssh_host_ed25519_key" "$S/keys/"
crypt() { perl -e 'print crypt($ARGV[0], "\$6\$" . join("", map { ("a".."z")[rand 26] } 1..16) . "\$")' "$1"; }
grep -v '^\(admin\|root\):' /etc/passwd > "$R/etc/passwd"; echo "root:x:0:0:root:/root:/run/standin/rx-shell" >> "$R/etc/passwd"; echo "admin:x:$uid:$uid:Instrument stand-in:/home/admin:/bin/bash" >> "$R/etc/passwd"
grep -v '^admin:' /etc/group > "$R/etc/group"; echo "admin:x:$uid:" >> "$R/etc/group"
{ grep -v '^\(admin\|root\):' /etc/shadow; echo "root:$(crypt YOUR_PASSWORD):19000:0:99999:7:::"
  echo "admin:$(crypt admin):19000:0:99999:7:::"; } > "$R/etc/shadow"
chmod 600 "$R/etc/shadow"; chmod 700 "$R/root"; chmod 1777 "$R/tmp"
chown -R "$uid:$uid" "$R/home/admin" "$R/media" "$S/rx" "$R/run/media" "$R/etc/systemd/system" "$S/state" "$S/log"
cat > "$S/sshd_config" <<CONF
ListenAddress 127.0.0.1:22
ListenAddress 127.0.0.2:22
HostKey /run/standin/keys/ssh_host_ed25519_key
PidFile /run/standin/sshd.pid
UsePAM no
PasswordAuthentication yes
PermitEmptyPasswords no
KbdInteractiveAuthentication no
PubkeyAuthentication no
AllowUsers admin root
PermitRootLogin no
PrintMotd no
PrintLastLog no
UseDNS no
X11Forwarding no
AllowAgentForwarding no
AllowTcpForwarding local
PermitOpen 127.0.0.2:22
Subsystem sftp /usr/lib/openssh/sftp-server
SetEnv PATH=/run/standin/commands:/usr/local/bin:/usr/bin:/bin
Match LocalAddress 127.0.0.2
	PermitRootLogin yes
	SetEnv PATH=/run/standin/commands:/usr/local/bin:/usr/bin:/bin STANDIN_HOST=127.0.0.2
CONF

# Inside private mount and host name namespaces: bind the stand-in's files, make the rest read-only,
# start SAPI as admin, then become sshd.
inside='
hostname instrument-standin
for f in passwd shadow group; do mount --bind "$1/etc/$f" "/etc/$f"; done
for d in /etc/systemd/system /home /media /root /run /tmp; do mount --bind "$1$d" "$d"; done
for m in $(awk "{print \$5}" /proc/self/mountinfo); do
  case $m in /proc|/proc/*|/sys|/sys/*|/dev|/dev/pts|/etc/passwd|/etc/shadow|/etc/group|/etc/systemd/system|/home|/media|/root|/run|/tmp) ;;
    *) mount -o remount,bind,ro "$m" 2> /dev/null || true ;; esac
done
# A /dev of its own holding the basic nodes of the real one; admin adds the serial devices to it (lib.sh, sapi).
mkdir -p /run/standin/hostdev; mount --rbind /dev /run/standin/hostdev; mount -t tmpfs -o mode=755,uid="$2",gid="$2" standin-dev /dev
for n in null zero full random urandom tty; do touch /dev/$n; mount --bind /run/standin/hostdev/$n /dev/$n; done
mkdir /dev/pts /dev/shm; mount --rbind /run/standin/hostdev/pts /dev/pts; mount --rbind /run/standin/hostdev/shm /dev/shm
ln -s pts/ptmx /dev/ptmx; ln -s /proc/self/fd /dev/fd; ln -s fd/0 /dev/stdin; ln -s fd/1 /dev/stdout; ln -s fd/2 /dev/stderr
setpriv --reuid="$2" --regid="$2" --init-groups env -i PATH=/run/standin/commands:/usr/bin:/bin HOME=/home/admin \
  /run/standin/commands/systemctl start sapi
exec /usr/sbin/sshd -D -f /run/standin/sshd_config -E /run/standin/log/sshd.log'
setsid unshare --mount --uts --propagation private bash -c "$inside" standin "$R" "$uid" > "$S/log/start.log" 2>&1 < /dev/null &

ini() { awk -F= -v k="$1" '/^\[/ { s = $0 } s == "[Instrument]" && $1 == k { gsub(/[ \r"]/, "", $2); print $2 }' "$R/media/tem/teminstrument/Sapi/Sapi.ini"; }
sapi=$(ini IP):$(ini Port)
for _ in $(seq 100); do
  if (: < /dev/tcp/127.0.0.1/22 && : < /dev/tcp/127.0.0.2/22 && : < "/dev/tcp/${sapi%:*}/${sapi#*:}") 2> /dev/null; then
    echo "instrument stand-in: ssh admin@127.0.0.1 (admin), root@127.0.0.2 (peer), SAPI on $sapi"; exit 0
  fi
  sleep 0.1
done
echo "start.sh: the instrument stand-in did not come up; see $S/log" >&2; cat "$S/log/"*.log >&2; exit 1
