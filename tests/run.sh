#!/bin/bash
# Builds VBridgerPatch and the stand-ins, then runs VBridgerPatch.exe under mono on fresh copies
# of the stand-in Assembly-CSharp.dll and checks its output, exit codes, files and IL.
cd "$(dirname "$0")/.." || exit 1
for p in src stubs/Assembly-CSharp; do dotnet build -nologo -v q "$p" || exit 1; done
exe=$PWD/src/bin/Debug/net48/VBridgerPatch.exe
orig=$PWD/stubs/Assembly-CSharp/bin/Debug/net48/Assembly-CSharp.dll
t=$(mktemp -d); trap 'rm -rf "$t"' EXIT
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAIL: $1"; echo "$out"; fi; }
run() { out=$(mono "$exe" "$@"); rc=$?; }
body() { monodis "$dll" | sed -n "/ $1 (/,/end of method/p" | grep -E '^\s*IL_'; }
baks() { ls "$dir" | grep -c '\.bak_'; }

dir=$t/a; dll=$dir/Assembly-CSharp.dll; mkdir "$dir"; cp "${orig%/*}"/*.dll "$dir"; cd "$dir"
run apply Assembly-CSharp.dll
check "apply exits 0 with [OK] done" '[ $rc = 0 ] && grep -q "\[OK\] done" <<<"$out"'
check "apply leaves one backup, equal to the original" '[ $(baks) = 1 ] && cmp -s "$orig" "$dir"/*.bak_*'
check "apply leaves no call to GetActiveWindow" '! monodis "$dll" | grep -q "call.*GetActiveWindow"'
check "apply calls ShowDialog with no argument" '[ $({ body OpenFilePanel; body OpenFolderPanel; } | grep -c "::ShowDialog()") = 2 ]'
check "apply moves OpenFilePanel onto OpenFileDialog" 'body OpenFilePanel | grep -q "Forms.OpenFileDialog::" && ! body OpenFilePanel | grep -q VistaDialogs'
check "apply moves OpenFolderPanel onto FolderBrowserDialog" 'body OpenFolderPanel | grep -q "Forms.FolderBrowserDialog::" && ! body OpenFolderPanel | grep -q VistaDialogs'
run apply Assembly-CSharp.dll
check "apply again skips, keeping one backup" '[ $rc = 0 ] && grep -q "\[SKIP\]" <<<"$out" && [ $(baks) = 1 ]'
run restore Assembly-CSharp.dll
check "restore by bare name brings the original back" '[ $rc = 0 ] && cmp -s "$orig" "$dll"'

dir=$t/b; mkdir "$dir"; cp "${orig%/*}"/*.dll "$dir"; cd "$dir"
run
check "no arguments prints the usage, exit 1" '[ $rc = 1 ] && grep -q usage <<<"$out"'
run apply missing.dll
check "a missing file exits 2" '[ $rc = 2 ]'
run frob Assembly-CSharp.dll
check "an unknown action exits 1" '[ $rc = 1 ]'
cp "$exe" Other.dll; run apply Other.dll
check "apply on a build without the file browser warns, exit 4" '[ $rc = 4 ] && grep -q "\[WARN\]" <<<"$out"'
run restore Assembly-CSharp.dll
check "restore with no backup exits 3" '[ $rc = 3 ]'

echo "$passed passed, $failed failed"
[ $failed = 0 ]
