#!/bin/sh
# Registers stubs/chrome.exe, the Google Chrome stand-in, as the default value of Chrome's App Paths key
# in Mono's per-user registry (~/.mono/registry), the first place Setup.ChromePath() looks.
key="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/chrome.exe"
mkdir -p "$key"
printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' \
    "$(cd "$(dirname "$0")" && pwd)/chrome.exe" > "$key/values.xml"
