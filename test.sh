#!/usr/bin/env bash
# Builds every project in Scribe.sln and runs every test project under tests/.
# net10.0 tests run with `dotnet test`; net48 tests run with the xunit console runner under mono (in Xvfb).
# The last line is "N passed, N failed".
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
out=TestResults
rm -rf "$out" && mkdir -p "$out"
passed=0 failed=0

if ! dotnet build Scribe.sln -c Debug -nologo -v q; then
  echo "build failed"
  echo "0 passed, 1 failed"
  exit 1
fi

count() { # $1: file, $2: element, $3: attribute; sums the attribute over the element's tags
  grep -o "<$2 [^>]*>" "$1" | grep -o " $3=\"[0-9]*\"" | grep -o '[0-9]*' | awk '{ s += $1 } END { print s + 0 }'
}

for proj in tests/*/*.csproj; do
  [ -e "$proj" ] || continue
  name=$(basename "$proj" .csproj)
  if grep -q '<TargetFramework>net48</TargetFramework>' "$proj"; then
    dll=$(dirname "$proj")/bin/Debug/net48/$name.dll
    runner=$(ls ~/.nuget/packages/xunit.runner.console/*/tools/net472/xunit.console.exe | tail -n 1)
    xvfb-run -a mono "$runner" "$dll" -xml "$out/$name.xml" -noshadow; rc=$?
    if [ -s "$out/$name.xml" ]; then
      p=$(count "$out/$name.xml" assembly passed); f=$(count "$out/$name.xml" assembly failed)
    else
      p=0 f=1
    fi
  else
    dotnet test "$proj" --no-build -nologo --logger "trx;LogFileName=$PWD/$out/$name.trx" --logger "console;verbosity=normal"; rc=$?
    if [ -s "$out/$name.trx" ]; then
      p=$(count "$out/$name.trx" Counters passed); f=$(count "$out/$name.trx" Counters failed)
    else
      p=0 f=1
    fi
  fi
  [ "$rc" -ne 0 ] && [ "$f" -eq 0 ] && f=1 # the run broke off without a failed test to show for it
  echo "$name: $p passed, $f failed"
  passed=$((passed + p)) failed=$((failed + f))
done

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
