# Shared by the macOS command stand-ins (for runs and tests on Linux): the local store of users,
# groups, passwords and launchd jobs in ${MACOS_STUB_STORE:-/var/lib/macos-stubs}, seeded on first
# use with root, daemon and the groups wheel, daemon, staff and admin.
#   users/<name>, groups/<name>: the record as "dscl . read" prints it ("Key: value" lines; lines
#     starting with a space continue the value above)
#   passwords/<name>: the password in clear (a stand-in only); disabled/<name>: the user is disabled
#   globalpolicy: "pwpolicy -getglobalpolicy" output; launchd/<label>.plist (+ <label>.pid): loaded jobs
store="${MACOS_STUB_STORE:-/var/lib/macos-stubs}"

store_init() {
  [ -d "$store/users" ] && return
  mkdir -p "$store/users" "$store/groups" "$store/passwords" "$store/disabled" "$store/launchd"
  printf 'NFSHomeDirectory: /var/root\nPrimaryGroupID: 0\nRealName: System Administrator\nRecordName: root\nUniqueID: 0\nUserShell: /bin/sh\n' > "$store/users/root"
  printf 'NFSHomeDirectory: /var/root\nPrimaryGroupID: 1\nRealName: System Services\nRecordName: daemon\nUniqueID: 1\nUserShell: /usr/bin/false\n' > "$store/users/daemon"
  printf 'GroupMembership: root\nPrimaryGroupID: 0\nRealName: System Group\nRecordName: wheel\n' > "$store/groups/wheel"
  printf 'GroupMembership: root\nPrimaryGroupID: 1\nRealName: Daemon\nRecordName: daemon\n' > "$store/groups/daemon"
  printf 'GroupMembership: root\nPrimaryGroupID: 20\nRealName: Staff\nRecordName: staff\n' > "$store/groups/staff"
  printf 'GroupMembership: root\nPrimaryGroupID: 80\nRealName: Administrators\nRecordName: admin\n' > "$store/groups/admin"
}

# record_get <file> <key>: the value on the key's own line.
record_get() {
  sed -n "s/^$2: \{0,1\}//p" "$1" | head -n1
}

# record_set <file> <key> <value...>: replaces the key (and its continuation lines); each further
# value argument becomes a continuation line.
record_set() {
  local file=$1 key=$2 value=$3
  shift 3
  { [ -f "$file" ] && awk -v k="$key:" 'skip && /^ / { next } { skip = 0 } index($0, k) == 1 { skip = 1; next } { print }' "$file"
    printf '%s: %s\n' "$key" "$value"
    for line in "$@"; do printf ' %s\n' "$line"; done
  } > "$file.tmp" && mv "$file.tmp" "$file"
}

# next_id <folder> <key>: one more than the highest id of at least 501 in the folder's records.
next_id() {
  local max=500 id
  for f in "$1"/*; do
    [ -f "$f" ] || continue
    id=$(record_get "$f" "$2")
    [ -n "$id" ] && [ "$id" -gt "$max" ] 2>/dev/null && max=$id
  done
  echo $((max + 1))
}

# find_by_key <folder> <key> <value>: the name of the record whose key has that value.
find_by_key() {
  for f in "$1"/*; do
    [ -f "$f" ] && [ "$(record_get "$f" "$2")" = "$3" ] && { basename "$f"; return 0; }
  done
  return 1
}

# set_password <user> <password>: keeps the password and its time (accountPolicyData, as macOS does).
set_password() {
  printf '%s' "$2" > "$store/passwords/$1"
  record_set "$store/users/$1" dsAttrTypeNative:accountPolicyData "" \
    '<?xml version="1.0" encoding="UTF-8"?>' '<plist version="1.0">' '<dict>' \
    '<key>passwordLastSetTime</key>' "<real>$(date +%s.%N)</real>" '</dict>' '</plist>'
}

# check_password <user> <password>
check_password() {
  [ -f "$store/users/$1" ] && [ "$(cat "$store/passwords/$1" 2>/dev/null)" = "$2" ]
}

# is_member <group> <user>
is_member() {
  [ -f "$store/groups/$1" ] && record_get "$store/groups/$1" GroupMembership | tr ' ' '\n' | grep -qxF "$2"
}

# machine_sid: S-1-5-21- and three numbers made from the node id (made once and kept).
machine_sid() {
  mkdir -p "$store"
  [ -s "$store/node-id" ] || cat /proc/sys/kernel/random/uuid | tr a-z A-Z > "$store/node-id"
  local hex
  hex=$(tr -d '-' < "$store/node-id")
  echo "S-1-5-21-$((16#${hex:0:8}))-$((16#${hex:8:8}))-$((16#${hex:16:8}))"
}
