#!/usr/bin/env bash
# Makes a clean Debian machine ready to build, test and run the client: Mono with Windows Forms
# (libgdiplus), and Xvfb for its windows.
set -euo pipefail

packages=(mono-devel libgdiplus xvfb xauth)
missing=()
for package in "${packages[@]}"; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
