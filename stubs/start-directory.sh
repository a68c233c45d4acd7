#!/usr/bin/env bash
# Stand-in for the Active Directory server: a Samba AD domain controller for example.test on
# loopback, with sample users and groups. Needs root (it writes /etc/hosts and binds port 389).
# Provisions once into $ADPOD_SAMBA_DIR (default /var/tmp/adpod-samba), then starts it unless
# it already answers on port 389.
set -eu
dir=${ADPOD_SAMBA_DIR:-/var/tmp/adpod-samba}
pass='Adm1nPassw0rd!'
answers() { ldapsearch -x -H ldap://127.0.0.1 -b '' -s base >/dev/null 2>&1; }

grep -q ' example.test' /etc/hosts || echo '127.0.0.1 example.test' >> /etc/hosts
answers && { echo "directory server already running"; exit 0; }

if [ ! -f "$dir/etc/smb.conf" ]; then
  rm -rf "$dir"
  samba-tool domain provision --targetdir="$dir" --realm=EXAMPLE.TEST --domain=EXAMPLE \
    --server-role=dc --dns-backend=NONE --adminpass="$pass" --host-ip=127.0.0.1 \
    --option="interfaces=lo" --option="bind interfaces only=yes" >/dev/null 2>&1
  # The directory client stand-in binds simply, where Windows would use NTLM.
  sed -i 's/^\[global\]/[global]\n\tldap server require strong auth = no/' "$dir/etc/smb.conf"
  tool() { samba-tool "$@" -s "$dir/etc/smb.conf" >/dev/null 2>&1; }
  user() { tool user create "$1" 'UserPassw0rd!' "${@:2}"; }
  user alice --given-name=Alice --surname=Adams
  user bob --given-name=Bob --surname=Brown
  user carol --given-name=Carol --surname=Clark
  user dave --given-name=Dave
  user erin --given-name=Erin --surname=Evans
  tool user disable carol
  tool group add "Door Users"
  tool group add Staff
  tool group add Contractors
  tool group addmembers "Door Users" alice,carol,dave
  tool group addmembers Staff bob,alice,Contractors
  tool group addmembers Contractors erin
fi

samba -s "$dir/etc/smb.conf" -D
for _ in $(seq 60); do answers && { echo "directory server running"; exit 0; }; sleep 1; done
echo "directory server did not answer on port 389" >&2
exit 1
