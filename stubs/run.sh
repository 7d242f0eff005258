#!/usr/bin/env bash
# 在本机（Linux + Mono）启动 LanSniffer.exe：LANSNIFFER_EXE 可指定程序位置，
# LOCALAPPDATA 未设置时指向 ~/.local/share（见 shared/RUNNING.md）。
# 替身库（rawsock.c、advapi32.c）缺失或比源文件旧时先用 gcc 编译，再随 Mono 载入。
set -e
here=$(cd "$(dirname "$0")" && pwd)
for name in rawsock advapi32; do
    if [ ! -f "$here/lib$name.so" ] || [ "$here/$name.c" -nt "$here/lib$name.so" ]; then
        gcc -shared -fPIC -O2 -o "$here/lib$name.so" "$here/$name.c" -ldl
    fi
done
exe=${LANSNIFFER_EXE:-$here/../bin/Release/net48/LanSniffer.exe}
export LOCALAPPDATA=${LOCALAPPDATA:-$HOME/.local/share}
# 让 Mono 把路径里的反斜杠当分隔符（%LOCALAPPDATA%\LanSniffer）
export MONO_IOMAP=all
export LD_LIBRARY_PATH=$here${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export LD_PRELOAD="$here/librawsock.so $here/libadvapi32.so${LD_PRELOAD:+ $LD_PRELOAD}"
exec mono "$exe" "$@"
