#!/bin/bash
# Starts the stand-in ticket server (TicketServer.cs) on 127.0.0.1:8090 and the card against it;
# the server stops when the card exits.
set -e
stubs="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$stubs")"
card="$root/src/bin/Debug/net48/MelvaVik.exe"
server="$stubs/bin/Debug/net48/TicketServer.exe"
[ -f "$card" ] && [ -f "$server" ] || dotnet build "$root/MelvaVik.sln"

# Point the card at the stand-in, keeping the rest of card.config.
config="$HOME/.config/MelvaVik/card.config"
mkdir -p "$(dirname "$config")"
touch "$config"
sed -i '/^server=/d' "$config"
echo "server=http://127.0.0.1:8090" >> "$config"
# Windows always has the Run key; the 开机自启 item needs it.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"

mono "$server" 8090 "$stubs" &
pid=$!
trap 'kill $pid' EXIT
mono "$card"
