#!/usr/bin/env bash
# ./run.sh test  - installs what is missing, builds, runs all tests under Xvfb
# ./run.sh start - builds and starts the program on the stand-ins
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

install() {
    if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -e /usr/lib/libgdiplus.so ] ||
       ! command -v ip >/dev/null || ! command -v cupsd >/dev/null || [ ! -e /usr/lib/cups/backend/cups-pdf ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel xvfb xauth libgdiplus iproute2 cups printer-driver-cups-pdf >/dev/null
    fi
    # Printing needs a printer: a CUPS PDF printer (its files go to ~/PDF of the printing user).
    pgrep -x cupsd >/dev/null || cupsd
    for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.2; done
    lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
    lpadmin -d PDF
}

case "${1:-}" in
test)
    install
    dotnet build tests/Tests.csproj -nologo -v q
    runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe)
    set +e
    # A home of its own keeps the tests' registry and settings apart from the user's, and a
    # network namespace with loopback alone lets them plug a network in and out.
    HOME=$(mktemp -d) unshare -nm sh -c 'mount -t sysfs sysfs /sys && ip link set lo up && exec "$@"' sh \
        timeout 1800 xvfb-run -a mono "$runner" tests/bin/Debug/net48/HydraFlash.Tests.dll -parallel none | tee /tmp/hydra-tests.log
    status=${PIPESTATUS[0]}
    set -e
    # "Total: 3, Errors: 0, Failed: 0, Skipped: 0" -> the plain closing line
    sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/hydra-tests.log |
        awk '{ print "tests: " ($1 - $3 - $4) " passed, " ($2 + $3) " failed, " $4 " skipped" }'
    exit "$status"
    ;;
start)
    install
    dotnet build HydraFlash/HydraFlash.csproj -nologo -v q
    exe=$PWD/HydraFlash/bin/Debug/net48/HydraFlash.exe
    port=${HYDRA_VENDOR_PORT:-8093}
    python3 stubs/vendor_server.py "${HYDRA_VENDOR_DIR:-/tmp/HydraVendor}" "$port" &
    trap 'kill $!' EXIT
    # The AlternateIP setting points the program at the vendor server stand-in. Mono keeps the
    # user settings of an exe under the SHA-1 of its file URL.
    config=~/.local/share/HydraFlash/HydraFlash.exe_Url_$(printf 'file://%s' "$exe" | sha1sum | cut -c1-40)/user.config
    python3 - "$config" "127.0.0.1:$port" <<'PY'
import os, sys, xml.etree.ElementTree as ET
path, address = sys.argv[1:]
tree = ET.parse(path) if os.path.exists(path) else ET.ElementTree(ET.fromstring(
    "<configuration><userSettings><HydraFlash.Properties.Settings/></userSettings></configuration>"))
settings = tree.find("userSettings/HydraFlash.Properties.Settings")
setting = settings.find("setting[@name='AlternateIP']")
if setting is None:
    setting = ET.SubElement(settings, "setting", name="AlternateIP", serializeAs="String")
    ET.SubElement(setting, "value")
setting.find("value").text = address
os.makedirs(os.path.dirname(path), exist_ok=True)
tree.write(path, xml_declaration=True, encoding="utf-8")
PY
    if [ -z "${DISPLAY:-}" ]; then xvfb-run -a mono "$exe"; else mono "$exe"; fi
    ;;
*)
    echo "usage: ./run.sh test|start" >&2
    exit 2
    ;;
esac
