#!/usr/bin/env bash
# bash run.sh test   installs what is missing, builds everything, runs the tests
# bash run.sh start  installs what is missing, builds, serves http://127.0.0.1:8080 until Ctrl-C
# (bash run.sh web / stop: the web host alone, as the tests start and stop it)
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
DB_PORT=14330
mkdir -p "$RUN"

setup() {
    if [ "$(command -v mono mcs sn fastcgi-mono-server4 nginx curl | wc -l)" -lt 6 ]; then
        apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-fastcgi-server4 nginx curl
    fi
    dotnet build tests/Tests.csproj -nologo -v q
    dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
    # Mono facade for System.Threading.Tasks.Extensions (MONO.md), over the package DLL.
    sn -q -e src/bin/System.Threading.Tasks.Extensions.dll "$RUN/pub.snk"
    mcs -target:library -delaysign+ -keyfile:"$RUN/pub.snk" -out:"$RUN/System.Threading.Tasks.Extensions.dll" stubs/Facade/System.Threading.Tasks.Extensions.cs
    cp "$RUN/System.Threading.Tasks.Extensions.dll" src/bin/
    cp "$RUN/System.Threading.Tasks.Extensions.dll" tests/bin/Debug/net48/
}

wait_port() {
    for _ in $(seq 1 100); do (echo > "/dev/tcp/127.0.0.1/$1") 2> /dev/null && return 0; sleep 0.2; done
    echo "nothing listens on port $1" >&2; return 1
}

start_db() {
    rm -rf "$RUN/data"
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$RUN/data" $DB_PORT > "$RUN/sqlserver.log" 2>&1 &
    echo $! > "$RUN/sqlserver.pid"
    wait_port $DB_PORT
}

start_web() {
    MONO_IOMAP=all setsid fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9123 > "$RUN/fastcgi.log" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    setsid nginx -p "$ROOT/" -c host/nginx.conf > /dev/null 2>&1 &
    wait_port 9123
    wait_port 8080
    curl -s -o /dev/null http://127.0.0.1:8080/ || true  # the first request starts the application and its tasks
}

stop() {
    for name in nginx fastcgi ${1:-}; do
        [ -f "$RUN/$name.pid" ] && kill "$(cat "$RUN/$name.pid")" 2> /dev/null || true
        rm -f "$RUN/$name.pid"
    done
    pkill -f "fastcgi-mono-server4.exe /applications=/:$ROOT/src" 2> /dev/null || true
    for _ in $(seq 1 50); do (echo > /dev/tcp/127.0.0.1/9123) 2> /dev/null || break; sleep 0.2; done
}

case "${1:-}" in
    test)
        setup
        trap 'stop sqlserver' EXIT
        start_db
        mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll -parallel none
        ;;
    start)
        setup
        trap 'stop sqlserver' EXIT
        start_db
        start_web
        echo "serving http://127.0.0.1:8080 (Ctrl-C stops)"
        wait
        ;;
    web) start_web ;;
    stop) stop ;;
    *) echo "usage: bash run.sh test|start" >&2; exit 2 ;;
esac
