# Shared by the mount stand-ins in this folder (mount, mount_smbfs, umount); sourced, not run.
# A stand-in "mount" records the request as one line in the log file named by MOUNT_STUB_LOG
# (default: ${TMPDIR:-/tmp}/mount-stub.log), creates the mount point and drops a marker file
# .mount-stub in it; that marker is what "mounted" means to the stand-in umount.
# Failures, as the real tools report them: a host that does not resolve (getent hosts), a mount
# point already mounted, unmounting a path that is not mounted; MOUNT_STUB_FAIL=<message> makes
# every mount fail with that message.

MOUNT_STUB_LOG="${MOUNT_STUB_LOG:-${TMPDIR:-/tmp}/mount-stub.log}"

stub_log() { printf '%s %s\n' "$(date -u +%Y-%m-%dT%H:%M:%SZ)" "$*" >>"$MOUNT_STUB_LOG"; }

stub_fail() { echo "$STUB_NAME: $*" >&2; stub_log "$STUB_NAME failed: $*"; exit 1; }

# stub_mount TYPE HOST SHARE TARGET DETAIL
stub_mount() {
  local type=$1 host=$2 share=$3 target=$4 detail=$5
  [ -n "${MOUNT_STUB_FAIL:-}" ] && stub_fail "$MOUNT_STUB_FAIL"
  [ -n "$host" ] && [ -n "$share" ] || stub_fail "no host or share in the source"
  case "$target" in /*) ;; *) stub_fail "$target: mount point must be an absolute path" ;; esac
  timeout 5 getent hosts "$host" >/dev/null || stub_fail "can't resolve host $host"
  [ -e "$target/.mount-stub" ] && stub_fail "$target: already mounted"
  mkdir -p "$target" || stub_fail "$target: cannot create the mount point"
  printf 'type=%s host=%s share=%s\n' "$type" "$host" "$share" >"$target/.mount-stub"
  stub_log "mount type=$type host=$host share=$share target=$target $detail"
}
