#!/usr/bin/env bash
# ./run.sh test: builds everything, then runs the tests against PostgreSQL through the SQL Server stand-in.
# ./run.sh start: builds, then serves HelloAjax and MyChat at http://127.0.0.1:8080/ until stopped.
set -euo pipefail
cd "$(dirname "$0")"
job=${1:-}
[ "$job" = test ] || [ "$job" = start ] || { echo "usage: $0 test|start" >&2; exit 2; }
pids=() pg_started= db=chat
cleanup() {
  [ ${#pids[@]} -eq 0 ] || kill "${pids[@]}" 2>/dev/null || true
  [ -z "$pg_started" ] || pg_ctlcluster 15 main stop
}
trap cleanup EXIT
trap 'exit 130' INT TERM
wait_port() { for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.2; done; echo "nothing listens on port $1" >&2; exit 1; }

dotnet build Backend.slnx -nologo -v q

pg_lsclusters -h 15 main | grep -q online || { pg_ctlcluster 15 main start; pg_started=1; }
sql() { (cd / && runuser -u postgres -- psql -qtAX -v ON_ERROR_STOP=1 -c "$1"); }
[ -n "$(sql "select 1 from pg_roles where rolname = 'chat'")" ] || sql "create role chat login password 'chat'"
# the tests get a fresh database of their own; the start keeps its data
[ "$job" = start ] || { db=chat_test; sql "drop database if exists $db"; }
if [ -z "$(sql "select 1 from pg_database where datname = '$db'")" ]; then
  sql "create database $db owner chat"
  sql "alter database $db set datestyle = 'ISO, MDY'"
  PGPASSWORD=chat psql -qX -v ON_ERROR_STOP=1 -h 127.0.0.1 -U chat -f 002_MyChat/App_Data/chat.sql $db
fi

dotnet stubs/SqlServer/bin/SqlServer.dll 1433 "Host=127.0.0.1;Username=chat;Password=chat;Database=$db" & pids+=($!)
wait_port 1433

if [ "$job" = test ]; then
  dotnet test tests --no-build
  exit
fi
fastcgi-mono-server4 /applications=/001_HelloAjax:"$PWD"/001_HelloAjax/,/002_MyChat:"$PWD"/002_MyChat/ /socket=tcp:127.0.0.1:9000 & pids+=($!)
nginx -p "$PWD"/ -c conf/nginx.conf & pids+=($!)
until curl -sf -o /dev/null http://127.0.0.1:8080/001_HelloAjax/HttpHandler.ashx; do sleep 0.5; done
echo "Serving http://127.0.0.1:8080/001_HelloAjax/HttpHandler.ashx?msg=hello and http://127.0.0.1:8080/002_MyChat/Chat.ashx"
wait
