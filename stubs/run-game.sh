#!/usr/bin/env bash
# Starts the game stand-in: builds the plug-ins and the stand-ins, starts stubs/Services (its settings are
# exported for the game), lays out the game folder (game/ at the root, or $GAME_DIR) with each built plug-in
# under BepInEx/plugins, and runs stubs/GameHost reading commands from the terminal.
#   stubs/run-game.sh [--script FILE] [--room NAME --nick NAME]   (other arguments go to GameHost; `help` lists its commands)
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
game="${GAME_DIR:-$root/game}"
out() { echo "$root/$1/bin/Debug/$2"; }

projects=(stubs/GameHost/GameHost.csproj stubs/Services/Services.csproj stubs/MusicListsGUI/MusicListsGUI.csproj
          MusicListsGUILauncher/MusicListsGUILauncher.csproj FenreRen/FenreRen.csproj FenreRen.UI/FenreRen.UI.csproj)
built=()
for p in "${projects[@]}"; do
  grep -q "\"$p\"" "$root/FenreRen.slnx" || continue   # only parts that are in the build
  dotnet build "$root/$p" -nologo -v q >/tmp/run-game-build.$$ || { cat /tmp/run-game-build.$$ >&2; exit 1; }
  built+=("$p")
done
has() { [[ " ${built[*]} " == *" $1 "* ]]; }

# Each plug-in's build output goes to its own folder; MusicListsGUI.exe sits beside the launcher's dll,
# with the rest of the collector's runtime (the MusicProgressReader it starts).
plugins=(--plugin "MusicListsGUILauncher=$(out MusicListsGUILauncher netstandard2.1)")
for f in "$(out stubs/MusicListsGUI net10.0)"/*; do
  [[ "$f" == *.pdb ]] || plugins+=(--plugin "MusicListsGUILauncher=$f")
done
has FenreRen/FenreRen.csproj && plugins+=(--plugin "FenreRen=$(out FenreRen netstandard2.1)")
has FenreRen/FenreRen.csproj &&
  plugins+=(--plugin "FenreRen=$root/stubs/MusicListsGUI/bin/Debug/MusicListsGUI.runtime.zip")
has FenreRen.UI/FenreRen.UI.csproj && plugins+=(--plugin "FenreRen=$(out FenreRen.UI netstandard2.1)/FenreRen.UI.dll")   # beside FenreRen.dll

# The services stand-in: its first line is the settings that point the clients at it. A second player
# (listen together) exports the first one's settings line and shares its services and room relay.
rm -f /tmp/run-game-build.$$
if [ -z "${FENREREN_PHOTON_RELAY:-}" ]; then
log="$(mktemp)"
dotnet "$(out stubs/Services net10.0)/FenreRen.Stubs.Services.dll" --port 0 >"$log" 2>&1 &
services=$!
trap 'kill $services 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 100); do [ -s "$log" ] && break; sleep 0.2; done
settings="$(head -n1 "$log")"
echo "services: $settings" >&2
for kv in $settings; do export "$kv"; done
fi

dotnet "$(out stubs/GameHost net10.0)/GameHost.dll" --game "$game" "${plugins[@]}" "$@"
