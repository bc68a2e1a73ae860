#!/usr/bin/env bash
# The one test command (README): installs and starts what the tests need, builds the solution, runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."

# Native libraries the code loads (OpenSSL libcrypto, LZ4), from Debian's packages.
need=()
for p in libssl3 liblz4-1 openssl; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi

# The account server's database (MariaDB on 127.0.0.1).
bash scripts/mariadb.sh

dotnet build StoragePlatform.sln -nologo -v:q -clp:NoSummary
# One test project at a time: the storage-server tests failed when their projects ran side by side.
dotnet test StoragePlatform.sln --no-build -nologo -v:q -m:1
