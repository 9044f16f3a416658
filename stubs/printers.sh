#!/bin/sh
# Stand-in printers for the local print agent (003): printers are devices, so CUPS queues take their place.
#   pritezo_pdf            a cups-pdf queue: GDI jobs (PrintDocument, /print) become PDF files in $OUT/pdf
#   XPrinter_TSPL_Label    raw queue, its name makes the agent speak TSPL
#   Zebra_ZPL_Label        raw queue, its name makes the agent speak ZPL
#   POS80_Receipt          raw queue for ESC/POS receipts, kitchen tickets and closings
# Every raw job is saved as $OUT/<queue>-<job>.prn by the capture backend below.
# It also links the SumatraPDF stand-in into the agent's content root, where /print looks for it.
set -e
OUT="${PRITEZO_PRINT_OUT:-/tmp/pritezo-print}"
HERE="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$OUT/pdf" /run/cups
chmod 777 "$OUT" "$OUT/pdf"
cat > /usr/lib/cups/backend/capture <<'BACKEND'
#!/bin/sh
# capture:/folder  saves each raw job as /folder/<queue>-<job>.prn
[ $# -eq 0 ] && { echo 'file capture "Unknown" "Saves raw jobs to a folder"'; exit 0; }
dir="${DEVICE_URI#capture:}"
if [ -n "$6" ]; then cat "$6"; else cat; fi > "$dir/$PRINTER-$1.prn.part" && mv "$dir/$PRINTER-$1.prn.part" "$dir/$PRINTER-$1.prn"
BACKEND
chmod 700 /usr/lib/cups/backend/capture
sed -i "s|^Out .*|Out $OUT/pdf|" /etc/cups/cups-pdf.conf
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
lpadmin -p pritezo_pdf -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
for queue in XPrinter_TSPL_Label Zebra_ZPL_Label POS80_Receipt; do
  lpadmin -p "$queue" -E -v "capture:$OUT" -m raw
done
ln -sf "$HERE/SumatraPDF.exe" "$HERE/../003_LocalPrintAgent/SumatraPDF.exe"
lpstat -v
