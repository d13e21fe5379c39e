#!/usr/bin/env bash
# Builds everything and runs all tests; installs from Debian what it needs when missing.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
for package in softhsm2 libsofthsm2 gcc make; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi

make -C stubs/token
dotnet build EnrollmentApp.sln
dotnet test EnrollmentApp.sln --no-build
