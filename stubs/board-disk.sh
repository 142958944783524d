#!/bin/sh
# Stand-in for a PC with a generation-1 board's USB disk plugged in: runs COMMAND in a mount
# namespace whose first drive under 4 MiB is the board's 2 MiB disk, mounted at /oled, as VCom and
# VcomCommands take the board's disk to be (outside it, /proc and the like come first). The disk
# holds DISKDIR's files while COMMAND runs, and DISKDIR holds the disk's files afterwards, so the
# disk keeps them from one run to the next. The environment and the working directory stay as
# they are. Needs root.
# Usage: stubs/board-disk.sh DISKDIR COMMAND [ARGS...]
set -e
if [ -z "$BOARD_DISK_NS" ]; then
    mkdir -p "$1"
    exec env BOARD_DISK_NS=1 unshare -m --propagation private "$0" "$@"
fi
cwd=$(pwd -P)
disk=$(cd "$1" && pwd)
shift
root=/mnt
mount -t tmpfs root "$root"
# With NOT_READY_DRIVE set, a small drive that can't be read (a mount hidden under another one; its
# size throws, as an empty card reader's does) comes before the board's disk.
if [ -n "$NOT_READY_DRIVE" ]; then
    mkdir -p "$root/reader/slot"
    mount -t tmpfs -o size=1m slot "$root/reader/slot"
    mount -t tmpfs reader "$root/reader"
fi
# The board's disk comes right after the new root, before any other small file system.
mkdir "$root/oled"
mount -t tmpfs -o size=2m oled "$root/oled"
cp -a "$disk/." "$root/oled/"
for d in /*; do
    name=${d#/}
    case "$name" in proc|sys|dev|mnt) continue ;; esac
    if [ -L "$d" ]; then
        ln -s "$(readlink "$d")" "$root/$name"
    elif [ -d "$d" ]; then
        mkdir "$root/$name"
        mount --rbind "$d" "$root/$name"
    fi
done
mkdir "$root/dev" "$root/proc" "$root/sys"
mount --rbind /dev "$root/dev"
mount -t proc proc "$root/proc"
mount --rbind /sys "$root/sys"
rc=0
chroot "$root" env --chdir="$cwd" "$@" || rc=$?
find "$disk" -mindepth 1 -delete
cp -a "$root/oled/." "$disk/"
exit $rc
