#!/usr/bin/env bash
# Starts the client the way the README describes: writes what its start reads (run/config/se3_cc.conf,
# the Mono registry values, the developer override for unsigned plug-ins), starts the central server
# stand-in on 127.0.0.1, then the service under mono-service. Stop: ./start.sh stop
# Usage: ./start.sh [agent list JSON]   (default stubs/CentralServer/agents.example.json)
# CONNECTOR_URL=http://127.0.0.1:11000/ ./start.sh: the client goes through the OCC connector that
# ./start-connector.sh started (a new run/config/se3_cc.conf points there); no stand-in of its own.
set -euo pipefail
cd "$(dirname "$0")"
RUN=$PWD/run/service/current
PORT=${PORT:-8088}
CUSTOMER=${CUSTOMER:-12345678}
SECRET=${SECRET:-s3cret}
export MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$PWD/run/eventlog

if [ "${1:-}" = stop ]; then
  [ -f run/client.lock ] && kill "$(cat run/client.lock)" 2>/dev/null || true
  [ -f run/central.pid ] && kill "$(cat run/central.pid)" 2>/dev/null || true
  exit 0
fi
AGENTS=$(realpath "${1:-stubs/CentralServer/agents.example.json}")

[ -f "$RUN/ClientAgentContainerService.exe" ] || dotnet build QuaneVex.slnx
mkdir -p run/config run/log run/eventlog /usr/share/QuaneVex3
if [ ! -f run/config/se3_cc.conf ]; then
  cat > run/config/se3_cc.conf <<CONF
customer=$CUSTOMER
secretKey=$SECRET
guid=
connectorUrl=${CONNECTOR_URL:-http://127.0.0.1:$PORT/}
allowInsecureNetworkCommunication=true
disableUpdate=true
disableRemoteManagement=true
disableScheduledTasks=true
disableSmartUpdates=true
disableSmartDeploy=true
disableDiscovery=true
deferInventory=0
CONF
fi

# The service writes its description under its service key; plug-ins that carry no signature load
# only through the developer override, a time encrypted with the customer's key (CryptoService).
csharp -r:"$RUN/QuaneVex.Utilities.dll" -r:"$RUN/log4net.dll" -e "
  Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SYSTEM\\CurrentControlSet\\Services\\CCService\").Close();
  var debug = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\QuaneVex\\Debug\");
  debug.SetValue(\"AllowUnsignedPluginsUntil\", new QuaneVex.Utilities.Enigma(\"$CUSTOMER\", \"$SECRET\").encrypt(DateTime.UtcNow.AddDays(1).ToString(\"O\")));
  debug.SetValue(\"UnsignedPluginsEnabledBy\", \"start.sh\");
  debug.Close();"

[ -n "${CONNECTOR_URL:-}" ] || {
[ -f stubs/CentralServer/bin/Debug/CentralServer.dll ] || dotnet build stubs/CentralServer/CentralServer.csproj
nohup dotnet stubs/CentralServer/bin/Debug/CentralServer.dll --port "$PORT" --agents "$AGENTS" \
  --conf run/config/se3_cc.conf --log run/log/central-received.log > run/log/central.out 2>&1 &
echo $! > run/central.pid
sleep 2
}
mono-service -d:"$RUN" -l:"$PWD/run/client.lock" "$RUN/ClientAgentContainerService.exe"
if [ -n "${CONNECTOR_URL:-}" ]; then
  echo "client started; it goes to $CONNECTOR_URL, a server started separately (./start-connector.sh logs what arrives to run/log/occ.out)"
else
  echo "client started; the stand-in writes what it receives to run/log/central.out and run/log/central-received.log"
fi
