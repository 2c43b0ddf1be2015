#!/usr/bin/env bash
# Installs what a fresh machine lacks and starts what SensorHub needs on 127.0.0.1: Redis and
# MariaDB (Debian's packages), the Kafka stand-in broker (stubs/kafka, port 9092) and the telecom
# platform stand-in (stubs/telecom, port 8743). The stand-ins write what they receive to
# $SENSORHUB_RUN/kafka.out and $SENSORHUB_RUN/telecom.out (default /tmp/sensorhub). Safe to run again.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$here/.."
run="${SENSORHUB_RUN:-/tmp/sensorhub}"
mkdir -p "$run"
export PATH="$PATH:/usr/sbin:/sbin"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for() {
    for _ in $(seq 1 60); do
        listening "$1" && return 0
        sleep 0.5
    done
    echo "services.sh: nothing listens on port $1" >&2
    return 1
}

if ! command -v redis-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y redis-server
fi
if ! listening 6379; then
    redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' --appendonly no
    wait_for 6379
fi

bash "$here/mariadb.sh"

start_stub() { # name port args...
    local name=$1 port=$2
    shift 2
    if ! listening "$port"; then
        dotnet build "$root/stubs/$name" -o "$run/$name" -v q -nologo >/dev/null
        setsid dotnet "$run/$name/$(basename "$root"/stubs/"$name"/*.csproj .csproj).dll" "$port" "$@" \
            </dev/null >>"$run/$name.log" 2>&1 &
        wait_for "$port"
    fi
}
start_stub kafka 9092 "$run/kafka.out"
start_stub telecom 8743 sensorhub sensorhub-secret "$run/telecom.out"
echo "services.sh: Redis, MariaDB, Kafka stand-in and telecom stand-in are up"
