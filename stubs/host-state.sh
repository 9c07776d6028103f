# Sourced by the host stand-ins in stubs/bin (see README, stubs/): the folder they keep their
# state in, MELNEVEX_STUB_STATE (default /tmp/melnevex-stubs), and stub_record, which appends
# what a stand-in was asked to requests.log there.
STUB_STATE=${MELNEVEX_STUB_STATE:-/tmp/melnevex-stubs}
mkdir -p "$STUB_STATE"

stub_record() { printf '%s %s\n' "$(date -u +%FT%TZ)" "$*" >> "$STUB_STATE/requests.log"; }
