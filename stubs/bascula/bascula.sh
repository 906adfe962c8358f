#!/usr/bin/env bash
# Stand-in for a serial scale for clothes (ConfiguracionBasculaForm, PesajeRopaForm, "Pesar en
# báscula"): a pseudo-terminal made by socat, linked at /dev/ttyUSB-bascula (SerialPort.GetPortNames
# lists /dev/ttyUSB* under Mono, so the settings offer it), that sends an ASCII weight frame every
# half second in a format BasculaWeightParser reads (tramas.sh). The weight is the first argument
# (default 2.350), or the content of the file $BASCULA_PESO when that exists, read on every frame.
# It also builds bin/lineas-modem.so in this folder: start the program with
#   LD_PRELOAD=<this folder>/bin/lineas-modem.so
# so that SerialPort.Open accepts the pseudo-terminal (see lineas-modem.c).
# Usage (as root, in the background): bash stubs/bascula/bascula.sh [kilos] &
set -eu
aqui="$(cd "$(dirname "$0")" && pwd)"
command -v socat >/dev/null || { export DEBIAN_FRONTEND=noninteractive; apt-get update && apt-get install -y socat; }
mkdir -p "$aqui/bin"
gcc -shared -fPIC -O2 -o "$aqui/bin/lineas-modem.so" "$aqui/lineas-modem.c" -ldl
export BASCULA_KILOS="${1:-2.350}"
exec socat pty,raw,echo=0,link=/dev/ttyUSB-bascula EXEC:"$aqui/tramas.sh"
