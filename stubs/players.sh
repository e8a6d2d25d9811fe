#!/bin/bash
# Stands in for two Pocket PCs near each other on one Wi-Fi network, for trying "players nearby"
# and swapping on one machine. Each player is a FeedingYoshi.exe in its own network namespace
# (yoshi1, yoshi2, joined by a veth pair: wlan0 10.77.0.1/16 and wlan0 10.77.0.2/16), so each has
# its own UDP 55554 and TCP 7819 and its broadcast reaches only the other. Each gets its own copy
# of the build output (its database and Logs live beside the exe) and its own DEVICE_ID, WLAN_MAC,
# WLAN_INTERFACE, MONO_REGISTRY_PATH and HOME, and shows its window on the current DISPLAY.
# Needs root (ip netns).
#
#   stubs/players.sh         start both (a start after a stop keeps baskets, scores and names)
#   stubs/players.sh stop    end both and remove the namespaces
#
# PLAYERS_DIR (default /tmp/yoshi-players) holds player1/ and player2/, each with app/ (the copy),
# registry/, home/, out.log (the game's output) and aps.txt (its WLAN_SCAN: the access points in
# its range, empty at first). It is also the player's working folder. BUILD_DIR defaults to
# src/bin/Debug/net48.

here=$(cd "$(dirname "$0")" && pwd)
build=${BUILD_DIR:-$here/../src/bin/Debug/net48}
players=${PLAYERS_DIR:-/tmp/yoshi-players}

stop_players() {
	for n in 1 2; do
		ip netns list | grep -qw "yoshi$n" || continue
		pids=$(ip netns pids "yoshi$n")
		[ -n "$pids" ] && kill $pids
		for i in $(seq 50); do
			[ -z "$(ip netns pids "yoshi$n")" ] && break
			sleep 0.2
		done
		ip netns del "yoshi$n"
	done
}

start_players() {
	[ -n "$DISPLAY" ] || { echo "DISPLAY is not set" >&2; exit 1; }
	[ -f "$build/FeedingYoshi.exe" ] || { echo "no FeedingYoshi.exe in $build: build first" >&2; exit 1; }
	stop_players
	ip netns add yoshi1 && ip netns add yoshi2 &&
	ip link add wlan0 netns yoshi1 type veth peer name wlan0 netns yoshi2 || exit 1
	for n in 1 2; do
		ip -n "yoshi$n" addr add "10.77.0.$n/16" dev wlan0
		ip -n "yoshi$n" link set lo up
		ip -n "yoshi$n" link set wlan0 up
		d=$players/player$n
		mkdir -p "$d/app" "$d/registry" "$d/home"
		touch "$d/aps.txt"
		# The players' own databases and logs are not overwritten by the copy.
		tar -C "$build" --exclude='*.dat' --exclude=./Logs -cf - . | tar -C "$d/app" -xf -
		(cd "$d" && exec ip netns exec "yoshi$n" env DEVICE_ID="PLAYER000000$n" WLAN_MAC="02a0b0c0d00$n" \
			WLAN_INTERFACE=wlan0 WLAN_SCAN="$d/aps.txt" MONO_REGISTRY_PATH="$d/registry" HOME="$d/home" \
			mono "$d/app/FeedingYoshi.exe" >"$d/out.log" 2>&1) &
		echo "player $n: pid $!, 10.77.0.$n, DEVICE_ID PLAYER000000$n, folder $d"
	done
}

case "$1" in
	""|start) start_players ;;
	stop) stop_players ;;
	*) echo "usage: $0 [start|stop]" >&2; exit 2 ;;
esac
