#!/bin/bash
# Stand-in for a Windows user's browser evidence: lays out under DIR, the HOME the program starts with,
# Chrome, Opera and Firefox profiles, their executables (copies of browser.sh) and registry values in
# Mono's registry store. Edge and Brave stay absent. Paths follow shared/NOTES.md: each Windows
# relative path is one folder or file whose name holds the backslashes.
set -e
dir=$(mkdir -p "${1:?usage: sample-user.sh DIR}" && cd "$1" && pwd); here=$(cd "$(dirname "$0")" && pwd)
local="$dir/.local/share" roaming="$dir/.config"
put(){ mkdir -p "$(dirname "$1")"; printf '%s' "$2" > "$1"; }
exe(){ for p in "$1" "$(printf '%s' "$1" | tr '\\' /)"; do mkdir -p "$(dirname "$p")"; cp "$here/browser.sh" "$p"; chmod +x "$p"; done; }
manifest(){ put "$1/manifest.json" "{\"name\":\"$2\",\"version\":\"$3\",\"permissions\":[$4]}"; }

chrome="$local/"'Google\Chrome\User Data'; d="$chrome/Default"
for f in Cache/data_0 "Code Cache/js/index" GPUCache/data_1 "Service Worker/CacheStorage/index.txt"; do put "$d/$f" "cache entry"; done
put "$d/Bookmarks" '{"roots":{"bookmark_bar":{"children":[{"name":"Example","url":"https://example.com/"}]}}}'
put "$d/Bookmarks.bak" '{"roots":{}}'
put "$d/Preferences" '{"profile":{"content_settings":{"exceptions":{"notifications":{"https://a.example:443,*":{"setting":1},"https://b.example:443,*":{"setting":2}},"geolocation":{"https://maps.example:443,*":{"setting":1}}}}}}'
put "$d/Secure Preferences" '{"extensions":{}}'
put "$d/Network/Cookies" "cookie database"; put "$d/History" "history database"
manifest "$d/Extensions/aaaaaaaaaaaaaaaa/1.0_0" "Old Name" 1.0 '"tabs"'
manifest "$d/Extensions/aaaaaaaaaaaaaaaa/2.0_0" "Tab Helper" 2.0 '"tabs","storage"'
manifest "$d/Extensions/bbbbbbbbbbbbbbbb/3.1_0" "Page Reader" 3.1 '"activeTab"'; put "$d/Extensions/bbbbbbbbbbbbbbbb/3.1_0/_locales/en/messages.json" '{}'
put "$chrome/Profile 1/Bookmarks" '{"roots":{}}'; put "$chrome/Crashpad/settings.dat" "not a profile"
exe "$local/"'Google\Chrome\Application\chrome.exe'

opera="$roaming/"'Opera Software\Opera Stable'
put "$opera/Cache/data_0" "cache entry"; put "$opera/Bookmarks" '{"roots":{}}'
exe "$local/"'Programs\Opera\opera.exe'

firefox="$roaming/"'Mozilla\Firefox\Profiles'/sample.default-release
put "$firefox/cache2/entries/0A1B" "cache entry"; put "$firefox/prefs.js" 'user_pref("browser.startup.page", 3);'
put "$firefox/extensions.json" '{"addons":[]}'; put "$firefox/places.sqlite" "places database"
exe "$dir/Program Files/"'Mozilla Firefox\firefox.exe'

value(){ put "$dir/.mono/registry/CurrentUser/$1/values.xml" "<values>$2</values>"; }
value software/policies/google/chrome '<value name="HomepageLocation" type="string">https://intranet.example/</value><value name="IncognitoModeAvailability" type="int">1</value>'
value software/policies/mozilla/firefox '<value name="DisableTelemetry" type="int">1</value>'
value software/microsoft/windows/shell/associations/urlassociations/http/userchoice '<value name="ProgId" type="string">ChromeHTML</value>'

echo "Sample user laid out. Start the program against it with:"
echo "  cd \"$dir/Program Files\" && HOME=\"$dir\" xvfb-run -a mono \"$(dirname "$here")/src/bin/Debug/net48/BrowserForgeUltimate.exe\""
