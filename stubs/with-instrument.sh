#!/usr/bin/env bash
# Starts the instrument stand-in (stubs/InstrumentStandIn, settings in stubs/instrument.conf or
# $INSTRUMENT_CONF) in the background, points the FTDI stand-in at its USB port, runs the command,
# then stops the stand-in. Run it inside stubs/netns.sh.
set -u
here=$(cd "$(dirname "$0")" && pwd)
conf="${INSTRUMENT_CONF:-$here/instrument.conf}"
mono "$here/InstrumentStandIn/bin/Debug/net48/InstrumentStandIn.exe" "$conf" &
pid=$!
trap 'kill $pid 2>/dev/null' EXIT
serial=$(sed -n 's/^Serial *= *//p' "$conf")
port=$(sed -n 's/^UsbPort *= *//p' "$conf")
export FTDI_DEVICES="$serial=$port"
sleep 2
"$@"
