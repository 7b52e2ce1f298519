#!/usr/bin/env bash
# Makes src/icons/ (the embedded FontAwesome Free and Twemoji packs) from the npm registry's
# packages with the library's own pack code. Needs Node.js's npm.
set -euo pipefail
cd "$(dirname "$0")/../.."
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
npm pack --silent --pack-destination "$tmp" @fortawesome/fontawesome-free@7.3.1 @twemoji/svg@15.0.0 >/dev/null
# Names carry the version, and the library takes the first name that matches, so old packs go.
mkdir -p src/icons
rm -f src/icons/fa-free-* src/icons/twemoji*
dotnet run --project tools/IconPacks -- "$tmp"/fortawesome-fontawesome-free-*.tgz "$tmp"/twemoji-svg-*.tgz src/icons
