#!/usr/bin/env bash
# Builds the tool and the stand-ins, installs the TikTok LIVE Studio stand-in where
# StudioControl.StartStudio looks for Studio, then starts the tool under the current X display.
set -e
cd "$(dirname "$0")"
dotnet build stubs/StudioStub.csproj -nologo -v q
out="$PWD/stubs/bin/Debug/net48"
studio="${XDG_DATA_HOME:-$HOME/.local/share}/Programs/TikTok LIVE Studio"
mkdir -p "$studio"
cp "$out/TikTok LIVE Studio.exe" "$out/StudioStub.exe" "$out/VeltaNo-Studio-1080.exe" "$out/services.json" "$studio/"
# Mono looks for user32.dll as libuser32.so, here through LD_LIBRARY_PATH.
LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" exec mono src/bin/Debug/net48/VeltaNo-Studio-1080.exe "$@"
