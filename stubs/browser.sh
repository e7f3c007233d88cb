#!/bin/sh
# Stand-in for a browser executable (chrome.exe, opera.exe, firefox.exe): it appends its own path and
# its arguments as one line to opened.log in its own folder, then exits.
echo "$0 $*" >> "$(dirname "$0")/opened.log"
