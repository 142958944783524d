#!/bin/sh
# Launcher for the OLED board stand-in (stubs/OledBoard): starts socat with a pty pair in DIR,
# DIR/COM5 for the program and DIR/board for the board, starts the board on DIR/board, and writes
# DIR/pnp, the device list that stubs/System.Management reads through PNP_DEVICES. The port's path
# stands in the caption's first parentheses, where the programs take the port name from; the
# "(COM5)" after it is the Windows port name that their "(COM" check looks for.
# Usage: stubs/start-board.sh DIR [VERSION [DISK]]
#   VERSION: the board's firmware version, default 2.01.00 (generation 2, 256x64); "2.01.00,1"
#   is hardware id 1 (176x48), "1.01.00" generation 1. DISK: generation 1's disk folder.
# Stop it with: kill $(cat DIR/pids)
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
dir=$(cd "$1" && pwd)
version=${2:-2.01.00}
dll=$(ls "$here"/OledBoard/bin/*/net10.0/OledBoard.dll 2>/dev/null | head -n 1)
if [ -z "$dll" ]; then
    dotnet build "$here/OledBoard" -v q >/dev/null
    dll=$(ls "$here"/OledBoard/bin/*/net10.0/OledBoard.dll | head -n 1)
fi
rm -f "$dir/COM5" "$dir/board" "$dir/board.log"
socat pty,raw,echo=0,link="$dir/COM5" pty,raw,echo=0,link="$dir/board" </dev/null >"$dir/socat.log" 2>&1 &
echo $! > "$dir/pids"
while [ ! -e "$dir/board" ] || [ ! -e "$dir/COM5" ]; do sleep 0.1; done
dotnet "$dll" "$dir/board" "$version" ${3:+"$3"} </dev/null >"$dir/board.log" 2>&1 &
echo $! >> "$dir/pids"
while ! grep -q ready "$dir/board.log" 2>/dev/null; do sleep 0.1; done
printf 'USB\\VID_0416&PID_DC01\\OLED0\tUSB Serial Device (%s/COM5) (COM5)\n' "$dir" > "$dir/pnp"
echo "$dir/pnp"
