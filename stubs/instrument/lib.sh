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
# The stand-in's own hosts (itself, its peer node, its FPGA board: 127.x) answer; private-range addresses
# (no host of the stand-in) never; any other host is on the internet.
reachable() {
  case $1 in 127.*|localhost) return 0;; 10.*|192.168.*|172.1[6-9].*|172.2[0-9].*|172.3[01].*) return 1;; esac
  [ "$(internet)" = online ]
}
# The USB serial devices plugged into the stand-in (node vid pid vendor model serial): fifos in its own
# /dev that a feeder (feed) fills with their NMEA lines once a reader opens them, as a GPS and an echo
# sounder would. sapi Com:create links /dev/ttycomN to them as the real one's udev rule does.
SERIAL='ttyUSB0 0403 6001 FTDI FT232R_USB_UART FT5STAND1
ttyACM0 0483 5740 STMicroelectronics STM32_Virtual_ComPort 3768375A3435'
NMEA_ttyUSB0='$GPGGA,123519,5611.2340,N,00954.1230,E,1,08,0.9,42.5,M,41.2,M,,*74
$GPRMC,123519,A,5611.2340,N,00954.1230,E,4.2,084.4,100625,,,A*7D
$GPGGA,123520,5611.2351,N,00954.1275,E,1,08,0.9,42.6,M,41.2,M,,*7C
$GPRMC,123520,A,5611.2351,N,00954.1275,E,4.2,084.4,100625,,,A*76'
NMEA_ttyACM0='$SDDBT,11.5,f,3.5,M,1.9,F*3D
$SDMTW,8.4,C*38
$SDDBT,11.8,f,3.6,M,2.0,F*39'
plug_serial() {
  local node p; while read -r node _; do
    [ -p "/dev/$node" ] || mkfifo "/dev/$node" 2>/dev/null || continue
    p=$(cat "$S/state/feed-$node.pid" 2>/dev/null) && kill -0 "$p" 2>/dev/null && continue
    setsid bash -c '. /run/standin/lib.sh; feed "$1"' feed "$node" > /dev/null 2>&1 < /dev/null &
    echo $! > "$S/state/feed-$node.pid"
  done <<< "$SERIAL"
}
feed() { # a reader that goes away ends the inner loop (SIGPIPE); the fifo is then opened again
  local v=NMEA_$1 l
  while :; do ( while :; do while read -r l; do printf '%s\r\n' "$l" || exit; sleep 0.5; done <<< "${!v}"; done ) > "/dev/$1"; sleep 0.2; done
}
