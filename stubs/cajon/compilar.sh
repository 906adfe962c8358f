#!/usr/bin/env bash
# Builds the stand-in for winspool.Drv (see winspool.c: records the cash-drawer pulse in
# $LAVANDERIAPOS_CAJON, default /tmp/cajon.bin) as libwinspool.Drv.so in the folder given
# (default: beside LavanderiaPOS.exe of the Debug build), where Mono looks for it.
# Usage: bash stubs/cajon/compilar.sh [folder]
set -eu
aqui="$(cd "$(dirname "$0")" && pwd)"
destino="${1:-$aqui/../../LavanderiaPOS/bin/Debug/net48}"
mkdir -p "$destino"
gcc -shared -fPIC -O2 -o "$destino/libwinspool.Drv.so" "$aqui/winspool.c"
echo "$destino/libwinspool.Drv.so"
