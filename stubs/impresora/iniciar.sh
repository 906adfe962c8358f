#!/usr/bin/env bash
# Stand-in for the shop's ticket printer and for Windows' "Microsoft Print to PDF": Debian's CUPS
# with printer-driver-cups-pdf, and one queue named PDF (the default printer). Whatever the
# program prints there becomes a PDF in ~/PDF of the user that runs the program (root: /root/PDF).
# Usage: bash stubs/impresora/iniciar.sh   (as root; installs the packages when missing)
set -eu
if ! command -v cupsd >/dev/null || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update && apt-get install -y cups printer-driver-cups-pdf
fi
# No init system here: cupsd is started by hand and goes to the background by itself.
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  cupsd
  for i in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
if ! lpstat -p PDF >/dev/null 2>&1; then
  lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
  lpadmin -d PDF
fi
lpstat -p PDF
