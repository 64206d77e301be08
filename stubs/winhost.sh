#!/usr/bin/env bash
# Stand-in for the Windows host the program drives, and the one command that builds the program
# and starts it on that stand-in (as root, because it runs elevated and inside its own network
# namespace, from which no packet leaves this machine).
#
#   bash stubs/winhost.sh build            build the program, the native stand-in library and the
#                                          registry seeder; install PowerShell 7.6.10 (.NET tool)
#   bash stubs/winhost.sh run [ARGS...]    start the program (--test, --ui-test or the window)
#   bash stubs/winhost.sh test             build, then run --test and --ui-test on a fresh state
#
# State (Mono's registry, the System-folder stand-in with the hosts file, the cmdlet and netsh
# state, the WLAN device file) lives in $WINHOST_STATE, by default ~/.wcps-winhost, and is seeded on
# first use. Delete that folder to start again from a fresh "Windows" machine.
set -euo pipefail

ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
STUBS="$ROOT/stubs"
BUILD="$STUBS/.build"
STATE=${WINHOST_STATE:-$HOME/.wcps-winhost}
GUID='{7D2B4A1E-3C5F-4E8A-9B61-2F0C8D4E5A17}'
IFNAME=eth0
PEER=wcps-peer
SPEEDTEST_PORT=8080
EXE="$ROOT/src/bin/Release/net48/Windows Connection Performance Suite.exe"
# Public addresses the program pings; inside the namespace they belong to the loopback interface.
PINGED_V4="1.1.1.1 1.0.0.1 8.8.8.8 8.8.4.4 9.9.9.9 149.112.112.112 208.67.222.222 94.140.14.14"
PINGED_V6="2606:4700:4700::1111 2001:4860:4860::8888 2620:fe::fe"

build() {
    dotnet build "$ROOT/src/TcpTweaker.csproj" -c Release -nologo -v q
    mkdir -p "$BUILD"
    gcc -shared -fPIC -O2 -Wall -o "$BUILD/libwinhost.so" "$STUBS/winhost.c"
    mcs -nologo -out:"$BUILD/seed-registry.exe" "$STUBS/seed-registry.cs"
    if [ ! -x "$BUILD/pwsh/pwsh" ]; then
        dotnet tool install PowerShell --version 7.6.10 --tool-path "$BUILD/pwsh"
    fi
}

# First use: a Windows machine's registry, hosts file, TCP settings and WLAN surroundings.
seed_state() {
    mkdir -p "$STATE/home" "$STATE/system"
    if [ ! -d "$STATE/registry" ]; then
        MONO_REGISTRY_PATH="$STATE/registry" HOME="$STATE/home" mono "$BUILD/seed-registry.exe" "$GUID" "http://127.0.0.1:$SPEEDTEST_PORT/"
        printf '# Copyright (c) 1993-2009 Microsoft Corp.\r\n#\r\n# This is a sample HOSTS file used by Microsoft TCP/IP for Windows.\r\n#\r\n# localhost name resolution is handled within DNS itself.\r\n#\t127.0.0.1       localhost\r\n#\t::1             localhost\r\n' > "$STATE/system/drivers\\etc\\hosts"
        cp "$STUBS/wlan-networks.txt" "$STATE/wlan-networks.txt"
        echo 1 > "$STATE/wlan-autoconf"
    fi
    # The System-folder stand-in, which is the program's working folder: Mono resolves
    # Environment.SpecialFolder.System to "", and backslash paths are plain file names here.
    for tool in netsh ipconfig route cmd explorer; do ln -sfn "$STUBS/system/$tool.exe" "$STATE/system/$tool.exe"; done
    mkdir -p "$STATE/system/WindowsPowerShell/v1.0" "$ROOT/test-artifacts"
    ln -sfn "$STUBS/system/powershell.exe" "$STATE/system/WindowsPowerShell/v1.0/powershell.exe"
    ln -sfn "$STUBS/system/powershell.exe" "$STATE/system/WindowsPowerShell\\v1.0\\powershell.exe"
    ln -sfn "$ROOT/test-artifacts" "$STATE/system/test-artifacts"
    # Mono's own configuration plus the native DLLs mapped onto the stand-in library.
    local lib="$BUILD/libwinhost.so"
    { sed '/<\/configuration>/d' /etc/mono/config
      for dll in kernel32.dll user32.dll iphlpapi.dll wlanapi.dll; do echo "  <dllmap dll=\"$dll\" target=\"$lib\"/>"; done
      echo "  <dllmap dll=\"libc\"><dllentry dll=\"$lib\" name=\"getifaddrs\" target=\"winhost_getifaddrs\"/></dllmap>"
      echo "</configuration>"; } > "$STATE/mono-config"
}

# Runs inside the new network and mount namespaces.
inside() {
    ip link set lo up
    for a in $PINGED_V4; do ip address add "$a/32" dev lo; done
    for a in $PINGED_V6; do ip -6 address add "$a/128" dev lo nodad; done
    # A virtual cable: eth0 is the adapter; its other end stays in the namespace, hidden from Mono.
    ip link add "$IFNAME" type veth peer name "$PEER"
    ip link set "$PEER" up
    ip link set "$IFNAME" mtu 1500 up
    ip address add 192.168.77.10/24 dev "$IFNAME"
    ip route add default via 192.168.77.1 dev "$IFNAME"
    # The gateway answers pings; its address sits on the hidden end.
    ip address add 192.168.77.1/32 dev "$PEER"
    # Windows removes each address on its own; Linux would drop a subnet's other addresses with
    # its first one.
    echo 1 > "/proc/sys/net/ipv4/conf/$IFNAME/promote_secondaries"
    # No name server is reachable here, so lookups fail at once; the pinged addresses resolve
    # (Mono looks an address up before pinging it) through the hosts file.
    { cat /etc/hosts; for a in $PINGED_V4 $PINGED_V6; do echo "$a pinged-${a//[.:]/-}.invalid"; done; } > "$STATE/hosts.netns"
    echo "nameserver 127.0.0.1" > "$STATE/resolv.netns"
    mount --bind "$STATE/hosts.netns" /etc/hosts
    mount --bind "$STATE/resolv.netns" /etc/resolv.conf
    # Mono reads an adapter's state, speed and MTU from /sys/class/net/<name>; the adapter's
    # Windows identity gets an entry that leads to eth0.
    mount -t sysfs sysfs /sys
    mount -t tmpfs tmpfs /sys/class/net
    for name in lo "$IFNAME" "$GUID"; do ln -s "/sys/devices/virtual/net/${name/#\{*/$IFNAME}" "/sys/class/net/$name"; done

    python3 "$STUBS/speedtest-server.py" 127.0.0.1 "$SPEEDTEST_PORT" &
    SERVER_PID=$!
    trap 'kill "$SERVER_PID" 2>/dev/null || true' EXIT

    export MONO_REGISTRY_PATH="$STATE/registry" HOME="$STATE/home" MONO_CONFIG="$STATE/mono-config"
    # Preloaded, the stand-in library shows the adapter's routes to Mono under its GUID identity.
    export LD_PRELOAD="$BUILD/libwinhost.so"
    export WINHOST_STATE="$STATE" WINHOST_GUID="$GUID" WINHOST_IFNAME="$IFNAME" WINHOST_HIDE="$PEER" WINHOST_PWSH="$BUILD/pwsh/pwsh"
    export DOTNET_ROOT="${DOTNET_ROOT:-$(dirname "$(readlink -f "$(command -v dotnet)")")}"
    export PSModulePath="$STUBS" POWERSHELL_TELEMETRY_OPTOUT=1 POWERSHELL_UPDATECHECK=Off DOTNET_CLI_TELEMETRY_OPTOUT=1
    export PATH="$STUBS/bin:$PATH"
    cd "$STATE/system"
    if [ -n "${DISPLAY:-}" ] && [ -S "/tmp/.X11-unix/X${DISPLAY#*:}" ]; then
        mono "$EXE" "$@"
    else
        # The window itself opens under a window manager, which maximizes it as Windows does.
        xvfb-run -a -s "-screen 0 1920x1080x24" bash -c '{ [ $# -gt 1 ] || openbox; } 2>/dev/null & exec mono "$@"' _ "$EXE" "$@"
    fi
}

run() {
    [ "$(id -u)" -eq 0 ] || { echo "winhost.sh: run as root (the program runs elevated, in its own network namespace)" >&2; exit 1; }
    [ -f "$EXE" ] && [ -f "$BUILD/libwinhost.so" ] && [ -x "$BUILD/pwsh/pwsh" ] || build
    seed_state
    exec unshare --net --mount --propagation private bash "${BASH_SOURCE[0]}" inside "$@"
}

case "${1:-}" in
    build) build ;;
    run) shift; run "$@" ;;
    inside) shift; inside "$@" ;;
    test)
        # Each test run starts from a freshly seeded machine.
        build
        export WINHOST_STATE="${WINHOST_STATE:-$(mktemp -d /tmp/wcps-winhost-test.XXXXXX)}"
        bash "${BASH_SOURCE[0]}" run --test
        bash "${BASH_SOURCE[0]}" run --ui-test ;;
    *) sed -n '2,15p' "${BASH_SOURCE[0]}"; exit 2 ;;
esac
