#!/bin/sh
# Starts the program the way a user starts it, with the stand-in velrito core server of stubs/
# running, on the X display (under xvfb-run where there is none).
set -e
cd "$(dirname "$0")"
dotnet build tests --nologo -v quiet
# Windows has a mail program registered for mailto links, which the program's mail-client prompt
# offers to change; give this machine one where it has none (Mono keeps root's registry here).
key=/etc/mono/registry/ClassesRoot/mailto/shell/open/command
if [ ! -e $key/values.xml ]; then
    mkdir -p $key
    printf '<values>\n<value name=""\ntype="string">xdg-email %%1</value>\n</values>\n' > $key/values.xml
fi
cd bin
mono VelritoCoreServer.exe &
trap "kill $!" EXIT
sleep 1
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
    mono WinClientEA.exe
else
    xvfb-run -a mono WinClientEA.exe
fi
