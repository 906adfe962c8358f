#!/usr/bin/env bash
# Part of the scale stand-in (see bascula.sh): the scale's side of the pseudo-terminal. Every half
# second it writes one ASCII weight frame, "ST,GS,+  <kilos>kg" CR LF (stable, gross weight), which
# BasculaWeightParser reads. The kilos are $BASCULA_KILOS, or the content of the file $BASCULA_PESO
# when that file exists and is not empty (read on every frame, so the weight can change).
while true; do
  k="${BASCULA_KILOS:-2.350}"
  if [ -n "${BASCULA_PESO:-}" ] && [ -s "$BASCULA_PESO" ]; then k="$(cat "$BASCULA_PESO")"; fi
  printf 'ST,GS,+  %skg\r\n' "$k"
  sleep 0.5
done
