#!/bin/sh
# Stand-in for a Windows logon: logon.sh USER ADDRESS [FOLDER] writes a Security event 4624 for
# USER from ADDRESS into Mono's local event log FOLDER (default out/eventlog, the one run.sh
# gives Mono) as the next N.log, in Mono's file format.
dir="${3:-$(dirname "$0")/../out/eventlog}/Security"
mkdir -p "$dir"
last=$(ls "$dir" | sed -n 's/^\([0-9]*\)\.log$/\1/p' | sort -n | tail -n 1)
printf 'InstanceID: 4624\nEntryType: 8\nSource: Microsoft-Windows-Security-Auditing\nCategory: 0\nTimeGenerated: %s\nReplacementStrings: 1\nAn account was successfully logged on.\nAccount Name: %s\nSource Network Address: %s\0' \
    "$(date +%Y%m%d%H%M%S%3N)" "$1" "$2" > "$dir/$((${last:-0} + 1)).log"
