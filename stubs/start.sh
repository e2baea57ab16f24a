#!/usr/bin/env bash
# Starts the ValneTec service here, under mono-service, with the stand-ins of stubs/.
# It builds the program into an installation folder (run/ or the folder given), and the first
# time it lays the installation out: its Syvonix.config (a fresh installation on the SQL Server
# stand-in), its database from src/Setup/Database.sql, a web site folder named in the registry
# (IIS's PathWWWRoot) and an empty EX.qes standing in for the example survey file.
# Then it starts the web site stand-in and the service. Stop both with:
#   kill $(cat run/ValneTec.lock) $(cat run/website.pid)
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dir=$(mkdir -p "${1:-$root/run}" && cd "${1:-$root/run}" && pwd)
port=${WEBSITE_PORT:-8099}

dotnet build "$root/src/ValneTec.csproj" -nologo -v q -o "$dir" >/dev/null
dotnet build "$root/stubs/SqlServerStandIn/SqlServerStandIn.csproj" -nologo -v q -o "$dir" >/dev/null
cp "$root/stubs/ValneTec.exe.config" "$dir/"

if [ ! -f "$dir/Syvonix.db" ]; then
    cat > "$dir/Syvonix.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="IsFreshInstallation" value="1" />
    <add key="ProviderName" value="SqlServerStandIn" />
    <add key="ConnectionString" value="Data Source=$dir/Syvonix.db" />
    <add key="ReportConnectionString" value="Data Source=$dir/SyvonixReport.db" />
    <add key="SETUP_FILE_PATH" value="$dir/Setup/" />
    <add key="InstallDir" value="$dir" />
    <add key="WebSiteUrl" value="http://127.0.0.1:$port/" />
  </appSettings>
</configuration>
XML
    mkdir -p "$dir/wwwroot/SyvonixVista"
    touch "$dir/EX.qes"
    registry=/etc/mono/registry/LocalMachine/software/microsoft/inetstp
    mkdir -p "$registry"
    printf '<values>\n<value name="PathWWWRoot"\ntype="string">%s</value>\n</values>\n' "$dir/wwwroot" > "$registry/values.xml"
    mono "$dir/SqlServerStandIn.exe" "$dir/Syvonix.db" "$root/src/Setup/Database.sql"
fi

python3 "$root/stubs/website.py" "$port" > "$dir/website.log" 2>&1 &
echo $! > "$dir/website.pid"

mkdir -p "$dir/eventlog"
MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$dir/eventlog" \
    mono-service -d:"$dir" -l:"$dir/ValneTec.lock" "$dir/ValneTec.exe"
echo "ValneTec started in $dir: log file $dir/ValneTec.log, event log $dir/eventlog, web site stand-in $dir/website.log"
