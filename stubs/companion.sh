#!/bin/sh
# Stand-in for the companion Windows services UCSWatchService, UCSAgentService and
# UCSConditionService. The build copies this one file to SCM/UCSWatchSRV, SCM/UCSAgentSRV and
# SCM/UCSConditionSRV, so each runs under its service's process name. The service manager
# stand-in starts it with UCS_HOME and UCS_SERVICE_NAME. It keeps the service's state as the real
# service does: SCM/<name>.status, and LastStatus (and ServiceCloseTime on a stop) in its
# Status/<name>.ini record, other keys kept. A SIGTERM (or Ctrl+C) is a clean stop; a kill leaves
# LastStatus=Running behind.
STATUS="$UCS_HOME/SCM/$UCS_SERVICE_NAME.status"
RECORD="$UCS_HOME/Status/$UCS_SERVICE_NAME.ini"

record() {
    keys=$1
    shift
    mkdir -p "$UCS_HOME/Status"
    { grep -Ev "^($keys)=" "$RECORD" 2>/dev/null; printf '%s\n' "$@"; } > "$RECORD.tmp"
    mv "$RECORD.tmp" "$RECORD"
}

stop() {
    record 'LastStatus|ServiceCloseTime' LastStatus=Stop "ServiceCloseTime=$(date -u +%Y-%m-%dT%H:%M:%SZ)"
    echo Stopped > "$STATUS"
    exit 0
}

trap stop TERM INT
record LastStatus LastStatus=Running
echo Running > "$STATUS"
while :; do
    sleep 1 &
    wait $!
done
