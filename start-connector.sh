#!/usr/bin/env bash
# Starts the OCC connector (212, service MACService) the way the README describes: writes what its start
# reads (run/config/se3_mac.conf, the Mono registry key of the service), starts the central server stand-in
# on 127.0.0.1 as the OCC (cloud mode: token handshake, servletUrl/queueUrl/pushUrl), then the connector
# under mono-service; its REST server for the sensorhubs listens on port $MAC_PORT.
# A client then registers through it: CONNECTOR_URL=http://127.0.0.1:$MAC_PORT/ ./start.sh
# Stop: ./start-connector.sh stop
# Usage: ./start-connector.sh [agent list JSON]   (default stubs/CentralServer/agents.example.json)
set -euo pipefail
cd "$(dirname "$0")"
RUN=$PWD/run/service/current
OCC_PORT=${OCC_PORT:-8090}
MAC_PORT=${MAC_PORT:-11000}
CUSTOMER=${CUSTOMER:-12345678}
SECRET=${SECRET:-s3cret}
export MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$PWD/run/eventlog
# Outside hosts the code asks on its own (api.ipify.org for the public IP) go to a closed local port.
export http_proxy=http://127.0.0.1:9 no_proxy=127.0.0.1,localhost

if [ "${1:-}" = stop ]; then
  [ -f run/mac.lock ] && kill "$(cat run/mac.lock)" 2>/dev/null || true
  [ -f run/occ.pid ] && kill "$(cat run/occ.pid)" 2>/dev/null || true
  exit 0
fi
AGENTS=$(realpath "${1:-stubs/CentralServer/agents.example.json}")

[ -f "$RUN/MasterAgentContainerService.exe" ] || dotnet build QuaneVex.slnx
mkdir -p run/config run/log run/eventlog /usr/share/QuaneVex3
if [ ! -f run/config/se3_mac.conf ]; then
  cat > run/config/se3_mac.conf <<CONF
customer=$CUSTOMER
secretKey=$SECRET
guid=
servletUrl=http://127.0.0.1:$OCC_PORT/
queueUrl=http://127.0.0.1:$OCC_PORT/
pushUrl=http://127.0.0.1:$OCC_PORT/
port=$MAC_PORT
disableRestSsl=true
disableFiledepot=true
disableNetworkShadows=true
restAuthMode=enforce
CONF
fi

# Main writes the service description under the service's key, which must exist.
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SYSTEM\\CurrentControlSet\\Services\\MACService\").Close();"

[ -f stubs/CentralServer/bin/Debug/CentralServer.dll ] || dotnet build stubs/CentralServer/CentralServer.csproj
nohup dotnet stubs/CentralServer/bin/Debug/CentralServer.dll --port "$OCC_PORT" --agents "$AGENTS" \
  --conf run/config/se3_mac.conf --log run/log/occ-received.log > run/log/occ.out 2>&1 &
echo $! > run/occ.pid
sleep 2
# mono-service refuses to start while its lock file exists; one left by a stopped run is removed
[ -f run/mac.lock ] && ! kill -0 "$(cat run/mac.lock)" 2>/dev/null && rm -f run/mac.lock
mono-service -d:"$RUN" -l:"$PWD/run/mac.lock" "$RUN/MasterAgentContainerService.exe"
echo "connector started (log run/log/MasterAgentContainerService.log); the OCC stand-in writes what it receives to run/log/occ.out and run/log/occ-received.log"
