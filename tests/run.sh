#!/usr/bin/env bash
# Runs the built launcher; needs an X display and pwsh on PATH.
set -u
bin="$(cd "$(dirname "$0")/.." && pwd)/src/bin/Release/net48"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
passed=0
failed=0

# check NAME CODE STDOUT STDERR EXE ARGS...; Mono's Windows Forms at times warns while X starts.
check() {
  local name=$1 code=$2 output=$3 message=$4
  shift 4
  mono "$@" > out 2> err
  local actual=$?
  if [ "$actual" = "$code" ] && [ "$(cat out)" = "$output" ] && [ "$(grep -v '^Could not set X locale modifiers$' err)" = "$message" ]; then
    passed=$((passed + 1))
  else
    failed=$((failed + 1))
    echo "FAIL: $name: $actual $(cat out err)"
  fi
}

exe="$bin/WS Terminal.exe"
check "self-test, relative data root" 0 "Application root: $bin/
Data root: $work/data root's
Self-test passed." "" "$exe" --self-test --data-root "data root's"
[ -z "$(ls -A "data root's")" ] || { failed=$((failed + 1)); echo "FAIL: the self-test left a file"; }

touch file
check "data root is a file" 1 "" "An item with the specified name $work/file already exists." "$exe" --self-test --data-root file
check "unsupported argument" 1 "" "Unsupported launcher argument." "$exe" --self-test --bogus
check "trailing --data-root" 1 "" "Unsupported launcher argument." "$exe" --ui-smoke --data-root

mkdir bare
cp "$exe" bare/
check "no desktop folder" 1 "" "Keep WS Terminal.exe together with the desktop folder." bare/*.exe --self-test

# A script's exit N becomes the exit code; of its errors, only the first is reported.
mkdir bare/desktop
printf '%s\n' 'param([switch]$SelfTest, [switch]$UiSmokeTest)' "'out'" 'if ($SelfTest) { exit 3 }' \
  "Write-Error 'first fault'" "Write-Error 'second fault'" > bare/desktop/FollowTrade.ps1
check "exit code" 3 "out" "" bare/*.exe --self-test
check "first error" 1 "out" "first fault" bare/*.exe --ui-smoke

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
