#!/bin/bash
# Builds, tests and starts CommonTask with its stand-ins (see README.md).
#   ./run.sh test                          build everything and run every test
#   ./run.sh start <folder> <root> [port]  stand-in server on <folder>, example host on task-server <root>
set -e
cd "$(dirname "$0")"
dotnet build CommonTask.sln -c Release -v q -nologo -clp:ErrorsOnly
# The stand-in server's CA, trusted by Mono for this user.
if [ ! -f .ca/ca.crt ]; then
  mkdir -p .ca
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=CommonTask stand-in CA $(date +%s%N)" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout .ca/ca.key -out .ca/ca.crt 2>/dev/null
fi
cert-sync --quiet --user .ca/ca.crt
case "$1" in
  test)
    mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
      tests/CommonTask.Tests/bin/Release/net48/CommonTask.Tests.dll -parallel none -noshadow
    ;;
  start)
    port=${4:-8888}
    dotnet stubs/Server/bin/Release/net10.0/Server.dll "$2" "$port" .ca &
    trap "kill $!" EXIT
    sleep 2
    http_proxy=http://127.0.0.1:$port no_proxy=localhost,127.0.0.1 mono stubs/Host/bin/Release/net48/Host.exe "$3"
    ;;
esac
