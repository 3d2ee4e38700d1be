#!/usr/bin/env bash
# Stand-in for a DotNetNuke install: builds the module with its host, lays out the site in .site/ and serves it
# (nginx on 127.0.0.1:$PORT -> fastcgi-mono-server4 on 127.0.0.1:$FCGI_PORT).
# Usage: stubs/Site/start.sh        build, lay out, start in the background, wait until the site answers
#        stubs/Site/start.sh stop   stop both servers
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
SITE="$ROOT/.site"
PORT="${PORT:-8080}"
FCGI_PORT="${FCGI_PORT:-9000}"
RUN="$SITE/App_Data/run"
LOGS="$SITE/App_Data/Logs"
URL="http://127.0.0.1:$PORT"

stop_pid()
{
    local file="$1" pid
    [ -f "$file" ] || return 0
    pid="$(cat "$file")"
    if kill -0 "$pid" 2>/dev/null; then
        kill "$pid"
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        kill -9 "$pid" 2>/dev/null || true
    fi
    rm -f "$file"
}

stop()
{
    stop_pid "$RUN/nginx.pid"
    stop_pid "$RUN/fastcgi.pid"
}

if [ "${1:-start}" = "stop" ]; then
    stop
    echo "Site stopped."
    exit 0
fi
stop

# Build the site project, which builds the module, the licence library and the stand-ins.
dotnet build "$HERE/Site.csproj" -c Debug -nologo
OUT="$(dotnet msbuild "$HERE/Site.csproj" -nologo -p:Configuration=Debug -getProperty:TargetDir)"

# Lay out the site folder as a DotNetNuke install has it.
mkdir -p "$SITE/bin" "$SITE/DesktopModules/MVC" "$SITE/Portals/0" "$SITE/App_Data/Mail" "$LOGS" "$RUN"
cp -a "$OUT." "$SITE/bin/"
cp "$HERE/Web.config" "$HERE/Global.asax" "$HERE/Default.aspx" "$SITE/"
ln -sfn "$ROOT/001_NorteNorFormBuilder" "$SITE/DesktopModules/MVC/NorteNor_FormBuilder"
sed -e "s|@USER@|$(id -un)|" -e "s|@RUN@|$RUN|g" -e "s|@LOGS@|$LOGS|g" -e "s|@SITE@|$SITE|g" \
    -e "s|@PORT@|$PORT|g" -e "s|@FCGI_PORT@|$FCGI_PORT|g" "$HERE/nginx.conf" > "$RUN/nginx.conf"

# Start both servers in the background (Ctrl-C before the site answers stops them again).
trap 'stop; exit 130' INT TERM
setsid fastcgi-mono-server4 "/applications=/:$SITE" "/socket=tcp:127.0.0.1:$FCGI_PORT" \
    >> "$LOGS/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$RUN/fastcgi.pid"
nginx -c "$RUN/nginx.conf" -p "$RUN" -e "$LOGS/nginx-error.log" || { stop; exit 1; }

# The first request starts the application (database, install script, routes) and compiles the views.
probe="$URL/DesktopModules/MVC/NorteNor_FormBuilder/FormBuilder/Views?moduleid=1&tabid=1"
code=000
for _ in $(seq 60); do
    kill -0 "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || break
    code="$(curl -s -o /dev/null -w '%{http_code}' --max-time 180 "$probe" || true)"
    case "$code" in
        000|502|503|504) sleep 2 ;;
        *) break ;;
    esac
done
case "$code" in
    000|502|503|504)
        echo "The site did not answer (last status $code); see $LOGS/." >&2
        tail -n 30 "$LOGS/fastcgi.log" >&2 || true
        stop
        exit 1
        ;;
esac

trap - INT TERM
echo "Site answers ($code from $probe)."
echo "  Site folder: $SITE (database, mail pickup and logs in App_Data/)"
echo "  Form admin:  $URL/DesktopModules/MVC/NorteNor_FormBuilder/Form/Index?moduleid=1&tabid=1"
echo "  Visitor:     $URL/DesktopModules/MVC/NorteNor_FormBuilder/FormBuilder/Views?moduleid=1&tabid=1"
echo "  Page:        $URL/Default.aspx?tabid=1 (the module through the analyzing framework)"
echo "  Web API:     $URL/DesktopModules/NorteNor_FormBuilder/API/{controller}/{action}?moduleid=1&tabid=1"
echo "  Sign in as a seeded user with the cookie dnnuser=host|admin|user (e.g. curl -b dnnuser=admin)."
echo "Stop with: $0 stop"
