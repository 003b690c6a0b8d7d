#!/usr/bin/env bash
# Builds Update2 once, then runs the real Update2.exe under Mono and Xvfb in a fresh program folder per case.
set -u
out=$(mktemp -d)
dotnet build "$(dirname "$0")/../src/Update2.csproj" -nologo -v q -o "$out" || exit 1
passed=0 failed=0

update2() { MONO_IOMAP=all xvfb-run -a timeout "${1:-30}" mono "$out/Update2.exe" >/dev/null 2>&1; code=$?; }
expect() { "${@:2}" || why="$why [$1]"; }
started() { for i in 1 2 3 4 5 6 7 8 9 10; do [ -e started ] && return 0; sleep 0.2; done; return 1; }
not_started() { ! started; }
stage() { for f in "$@"; do echo new > "config/$f"; echo old > "$f"; done; }
needstart() { printf '[Version]\nNeedStart=%s\n' "$1" > config/tmpversion.ini; }
client() {
    printf '[VersionType]\nMainExeName=Client.exe\n' > config/SystemSet.ini
    printf '#!/bin/sh\ntouch started\n' > Client.exe && chmod +x Client.exe
}
# A swap that can't be written: File.Copy to /dev/full fails with an IOException.
blocked() { echo new > "config/$1"; ln -s /dev/full "$1"; }

full_run() {
    stage ICSharpCode.SharpZipLib.dll SharpZipLib.dll Update.exe
    client
    printf '[Other]\nMainExeName=Wrong\n[VersionType]\nMainExeName=Client\n' > config/SystemSet.ini
    needstart 1
    update2
    expect "exit code 0" [ "$code" = 0 ]
    for f in ICSharpCode.SharpZipLib.dll SharpZipLib.dll Update.exe; do
        expect "$f swapped" grep -qx new "$f"
        expect "config/$f deleted" [ ! -e "config/$f" ]
    done
    expect "Client.exe started" started
    expect "NeedStart cleared" grep -qx 'NeedStart=' config/tmpversion.ini
    expect "steps logged" grep -q '启动程序名称：Client.exe' Log/operationFileUpdate2.txt
}

needstart_other_than_1() {
    client
    needstart 0
    update2
    expect "exit code 0" [ "$code" = 0 ]
    expect "nothing started" not_started
    expect ".exe not added twice" grep -q '启动程序名称：Client.exe$' Log/operationFileUpdate2.txt
}

client_not_startable() {
    client
    chmod -x Client.exe
    needstart 1
    update2 8
    expect "closes" [ "$code" = 0 ]
    expect "exception logged" grep -q 'Process.Start' Log/exceptionLogUpdate2.txt
}

running_updater_killed() {
    cp /bin/sleep Update.exe
    ./Update.exe 300 & pid=$!
    update2
    kill "$pid" 2>/dev/null; { wait "$pid"; } 2>/dev/null
    expect "killed by Update2" [ $? = 137 ]
    expect "exit code 0 with no settings files" [ "$code" = 0 ]
}

blocked_library() {
    blocked SharpZipLib.dll
    echo old > Update.exe
    client
    needstart 1
    # A killed updater whose parent does not reap it is still listed when the swap fails.
    mkdir running && cp /bin/sleep running/Update.exe
    (running/Update.exe 300 & exec sleep 60) & parent=$!
    update2
    kill "$parent"
    expect "exception logged" grep -q 'Form1.FileCopy' Log/exceptionLogUpdate2.txt
    expect "updater named" grep -q '被进程\[Update\]占用中' Log/exceptionLogUpdate2.txt
    expect "config/SharpZipLib.dll kept" [ -e config/SharpZipLib.dll ]
    expect "unstaged Update.exe left alone" grep -qx old Update.exe
    expect "exit code 0" [ "$code" = 0 ]
    expect "Client.exe started" started
}

read_only_library() {
    stage SharpZipLib.dll
    chattr +i config/SharpZipLib.dll
    client
    needstart 1
    update2 8
    chattr -i config/SharpZipLib.dll
    expect "exit code 0" [ "$code" = 0 ]
    expect "SharpZipLib.dll swapped" grep -qx new SharpZipLib.dll
    expect "Client.exe started" started
}

blocked_updater() {
    blocked Update.exe
    client
    needstart 1
    update2 8
    expect "closes" [ "$code" = 0 ]
    expect "exception logged" grep -q 'Form1.FileCopy' Log/exceptionLogUpdate2.txt
    expect "config/Update.exe kept" [ -e config/Update.exe ]
    expect "no restart" not_started
    expect "NeedStart still 1" grep -qx 'NeedStart=1' config/tmpversion.ini
}

for t in full_run needstart_other_than_1 client_not_startable running_updater_killed blocked_library read_only_library blocked_updater; do
    why=""
    dir=$(mktemp -d) && mkdir "$dir/config" && cd "$dir"
    $t
    cd / && rm -rf "$dir"
    if [ -z "$why" ]; then passed=$((passed + 1)); echo "ok   $t"; else failed=$((failed + 1)); echo "FAIL $t:$why"; fi
done
rm -rf "$out"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
