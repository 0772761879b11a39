#!/usr/bin/env bash
# Installs Mono and lets its C# compiler (run by CodeDom) find the references Eval.defaultRefs names.
set -e
if ! command -v mono >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
lib=$(dirname "$(command -v mono)")/../lib/mono/4.5
ln -sf System.dll "$lib/system.dll"
for f in System.Runtime.dll System.Collections.dll System.Linq.dll; do
    ln -sf "Facades/$f" "$lib/$f"
done
