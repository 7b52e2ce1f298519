#!/usr/bin/env bash
# Makes src/icons/ (the icon and emoji packs the library embeds) from the npm registry's packages.
set -euo pipefail
cd "$(dirname "$0")/../.."
tmp=$(mktemp -d); trap 'rm -rf "$tmp"' EXIT
(cd "$tmp" && npm pack --silent @fortawesome/fontawesome-free@7.3.1 @twemoji/svg@15.0.0 >/dev/null)
mkdir -p src/icons
dotnet run --project tools/IconPacks -- "$tmp"/fortawesome-fontawesome-free-*.tgz "$tmp"/twemoji-svg-*.tgz src/icons
