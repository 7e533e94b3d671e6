#!/bin/sh
# Starts the service in the foreground from its build folder (dotnet build src first), with
# Mono's registry, backslash paths and Trace output on the console; Ctrl+C or SIGTERM stops it.
# The first start points the registry's htdocs folder and service URL at this host.
cd "$(dirname "$0")/src/bin/Debug/net48" || exit 1
export MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out MONO_REGISTRY_PATH="$PWD/registry"
key="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/p2youtubemusic"
mkdir -p "$key"
[ -f "$key/values.xml" ] || cat > "$key/values.xml" <<XML
<values><value name="localHtdocsFolder" type="string">$PWD/htdocs</value><value name="serviceURL" type="string">http://localhost:8080/youTubeMusicService</value></values>
XML
exec mono-service --debug -l:"$PWD/YTService.lock" YTService.exe
