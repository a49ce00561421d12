#!/bin/sh
# Builds NxMapper into out/ and runs it there; stubs/ stands in for Windows (see README.md).
set -e
cd "$(dirname "$0")"
dotnet build src/Dotnet/NxServer/nxmapper/nxmapper.csproj -c Release -o out -v q --nologo
# Mono looks for cmd.exe under its literal name, then starts it as C:/Windows/System32/cmd.exe.
mkdir -p out/C:/Windows/System32
ln -sf "$PWD/stubs/cmd.sh" 'out/C:\Windows\System32\cmd.exe'
ln -sf "$PWD/stubs/cmd.sh" out/C:/Windows/System32/cmd.exe
export MONO_EVENTLOG_TYPE="local:$PWD/out/eventlog"
cd out
exec mono nxmapper.exe
