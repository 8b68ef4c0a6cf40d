#!/usr/bin/env bash
# Prepares an artifacts root for the agent: the shipped catalog package, SAT's files and the catCFDI stand-in.
# Usage: SolvoTec.Agent/prepare-artifacts.sh <folder>/SolvoTec.Artifacts [SAT files folder, default ../shared/sat]
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
target=${1:?artifacts folder (named SolvoTec.Artifacts)}
sat=${2:-$repo/../shared/sat}
mkdir -p "$target"
cp -r "$repo/SolvoTec.Agent/artifacts/sat-analysis" "$target/"
for dir in sat-cache sat-tfd sat-payments sat-xslt; do mkdir -p "$target/$dir"; cp "$sat/$dir"/* "$target/$dir/"; done
cp "$repo/stubs/sat/catCFDI.xsd" "$target/sat-cache/"
mkdir -p "$target/agent-tests"
echo "$target"
