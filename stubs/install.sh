#!/usr/bin/env bash
# Stand-in for the Sumo installer: builds the stand-in core (stubs/sumocore.c) into DIR as
# sumocore.dll and records DIR as INST, and the licence file when given as License, under
# HKEY_CURRENT_USER\SOFTWARE\Zenlania\Sumo21\PATHS in Mono's registry for this user.
# Usage: stubs/install.sh DIR [LICENCE-FILE]
set -euo pipefail
[ $# -ge 1 ] || { echo "usage: $0 DIR [LICENCE-FILE]" >&2; exit 2; }
mkdir -p "$1"
dir=$(cd "$1" && pwd)
gcc -shared -fPIC -O2 -o "$dir/sumocore.dll" "$(dirname "$0")/sumocore.c" -lpthread

xml() { printf '%s' "$1" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g'; }
key="$HOME/.mono/registry/CurrentUser/software/zenlania/sumo21/paths"
mkdir -p "$key"
{
  echo '<values>'
  echo "<value name=\"INST\" type=\"string\">$(xml "$dir")</value>"
  [ $# -lt 2 ] || echo "<value name=\"License\" type=\"string\">$(xml "$(realpath "$2")")</value>"
  echo '</values>'
} > "$key/values.xml"
echo "Sumo stand-in installed in $dir"
