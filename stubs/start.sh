#!/usr/bin/env bash
# Starts the program with its stand-ins: the copier's web interface (stubs/CopierStandIn) on
# 127.0.0.1 port 80, and Windows' tools (stubs/windows) first on PATH. Its arguments go to the
# program, e.g. stubs/start.sh --minimized. Run the window under Xvfb: xvfb-run -a stubs/start.sh
# Config, scan folder, address book and the Windows stand-ins' state live in $KSP_STATE
# (default: .state in the project root).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")
state="${KSP_STATE:-$root/.state}"
exe="$root/src/bin/Debug/net48/KonicaScanPro.exe"
copier="$here/CopierStandIn/bin/Debug/net48/CopierStandIn.exe"
[ -f "$exe" ] && [ -f "$copier" ] || dotnet build "$root/KonicaScanPro.sln"

export PATH="$here/windows:$PATH"
# Mono's thread pool starts with one thread per core; LAN discovery's 40 parallel probes need more.
export MONO_THREADS_PER_CPU=50
export WINDOWS_STANDIN_STATE="$state/windows"
# Mono takes XDG_CONFIG_HOME as ApplicationData, where AppConfig.ConfigPath lies.
export XDG_CONFIG_HOME="$state/config"
mkdir -p "$XDG_CONFIG_HOME/KonicaScanPro" "$state/Scan"

book="$state/addressbook.xml"
[ -f "$book" ] || cat > "$book" <<XML
<AddressBook>
  <Abbr><AbbrNo>1</AbbrNo><Name>SCAN-KETOAN</Name><SearchKey>Abc</SearchKey><WellUse>true</WellUse>
    <SendConfiguration><AddressInfo><SendMode>Smb</SendMode><SmbMode><Host>KETOAN-PC</Host><User>ketoan</User>
      <Folder>Scan</Folder><HostCheckOn>true</HostCheckOn><PasswordExist>true</PasswordExist></SmbMode></AddressInfo></SendConfiguration></Abbr>
  <Abbr><AbbrNo>3</AbbrNo><Name>KHO-HANG</Name><SearchKey>Ghi</SearchKey><WellUse>false</WellUse>
    <SendConfiguration><AddressInfo><SendMode>Email</SendMode></AddressInfo></SendConfiguration></Abbr>
</AddressBook>
XML
config="$XDG_CONFIG_HOME/KonicaScanPro/config.xml"
[ -f "$config" ] || cat > "$config" <<XML
<?xml version="1.0"?>
<AppConfig>
  <CopierIp>127.0.0.1</CopierIp>
  <ScanFolder>$state/Scan</ScanFolder>
</AppConfig>
XML

mono "$copier" "$book" 127.0.0.1 80 &
copier_pid=$!
trap 'kill $copier_pid 2>/dev/null' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/80) 2>/dev/null && break; sleep 0.2; done
mono "$exe" "$@"
