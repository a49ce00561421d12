#!/bin/sh
# Stand-in for Windows' "C:\Windows\System32\cmd.exe /c net session": prints net session's
# table with one session for each line "ADDRESS USER" of sessions.txt in the working folder.
echo "Computer               User name            Client Type       Opens Idle time"
echo "-------------------------------------------------------------------------------"
found=
if [ -f sessions.txt ]; then
    while read -r address user rest; do
        [ -n "$user" ] || continue
        printf '\\\\%-21s %-20s %-17s %5s %s\n' "$address" "$user" "" 1 "00:00:01"
        found=1
    done < sessions.txt
fi
if [ -n "$found" ]; then
    echo "The command completed successfully."
else
    echo "There are no entries in the list."
fi
