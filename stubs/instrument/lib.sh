# Shared by the fake commands of the instrument stand-in (stubs/instrument); lives at /run/standin
# inside the stand-in's private mount namespace. Only the stand-in's own files are touched.
S=/run/standin
log() { printf '%s %s %s\n' "$(date '+%F %T')" "${STANDIN_HOST:-127.0.0.1}" "$*" >> "$S/log/commands.log" 2>/dev/null; }
log "$(basename "$0") $*"
# The stand-in's world: Wi-Fi networks (ssid password internet) that its second Wi-Fi card can see.
NETWORKS='tem-hotspot standin-hotspot none
StandIn-Lab standin123 online
Field-Office field2025 signin
Dead-Spot deadspot1 nodns'
# Internet as seen from the instrument: what the network joined by wlan1 offers, else offline.
internet() {
  local ssid; ssid=$(cat "$S/state/wifi" 2>/dev/null) || { echo offline; return; }
  printf '%s\n' "$NETWORKS" | awk -v s="$ssid" '$1 == s { print $3; found = 1 } END { if (!found) print "offline" }'
}
# Hosts of the instrument's own network (itself, its peer node, its FPGA board) answer unless listed
# in state/offline-hosts; any other host is on the internet.
reachable() {
  grep -qxF -- "$1" "$S/state/offline-hosts" 2>/dev/null && return 1
  case $1 in 127.*|localhost|10.*|192.168.*|172.1[6-9].*|172.2[0-9].*|172.3[01].*) return 0;; esac
  [ "$(internet)" = online ]
}
