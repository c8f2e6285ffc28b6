#!/usr/bin/env bash
# Stands in for a Pelnero installation: makes its folders under $1 (default /tmp/pelnero) and sets the
# registry values DDPCreateUser reads (HKCU\Software\Pelnero Dental Systems, Inc.\Pelnero\General, kept
# by Mono under ~/.mono/registry). $2 is the installed version (default 15.2).
set -euo pipefail
root=${1:-/tmp/pelnero}
mkdir -p "$root/exe" "$root/common/Doc/EXPORTS"
key="$HOME/.mono/registry/CurrentUser/software/pelnero dental systems, inc./pelnero/general"
mkdir -p "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="ExePath" type="string">$root/exe/</value>
<value name="CommonPath" type="string">$root/common</value>
<value name="Installed Version" type="string">${2:-15.2}</value>
<value name="ServerMachineName" type="string">127.0.0.1</value>
<value name="Path" type="string">C:\\Pelnero\\Data\\PelneroSQL\\</value>
</values>
XML
echo "Pelnero installation stand-in in $root"
