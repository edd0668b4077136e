#!/bin/bash
# Adds the program to the desktop's application menu for the current user only (no password):
# a .desktop entry in ~/.local/share/applications that starts the program from this folder.
# Run from the program folder: bash install.sh (Settings -> General -> "menu shortcut" runs it too).
set -e
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
apps="${XDG_DATA_HOME:-$HOME/.local/share}/applications"
mkdir -p "$apps"
if [ -x "$dir/CwDecoder" ]; then run="\"$dir/CwDecoder\""; else run="dotnet \"$dir/CwDecoder.dll\""; fi
cat > "$apps/cwdecoder.desktop" <<DESKTOP
[Desktop Entry]
Type=Application
Name=CW Decoder
Comment=Morse code (CW) decoder
Exec=$run
Path=$dir
Icon=$dir/Assets/app.ico
Terminal=false
Categories=Audio;HamRadio;
DESKTOP
chmod 644 "$apps/cwdecoder.desktop"
command -v update-desktop-database >/dev/null && update-desktop-database "$apps" >/dev/null 2>&1 || true
echo "menu entry: $apps/cwdecoder.desktop"
