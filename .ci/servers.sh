#!/usr/bin/env bash
# Starts the real mail and transfer servers that the Mail/FTP/SFTP tests use.
# Run as root, on 127.0.0.1 only; safe to run twice (a server already listening is left alone).
#
#   IMAP   dovecot-imapd      127.0.0.1:143 (STARTTLS) and 127.0.0.1:993 (implicit TLS)
#                             user test@pridaren.test / MotDePasse1, folders INBOX and Sent (\Sent)
#   SMTP   python3-aiosmtpd   127.0.0.1:2525, STARTTLS, AUTH PLAIN/LOGIN (after TLS)
#                             user test@pridaren.test / MotDePasse1; every message received is written
#                             to /srv/pridaren/smtp/<n>.eml, headed by X-Envelope-From and X-Envelope-To
#   FTP    python3-pyftpdlib  127.0.0.1:21, user pridaren / MotDePasse1, root /srv/pridaren/ftp
#   SFTP   openssh-server     127.0.0.1:2222, system user pridaren / MotDePasse1, home /srv/pridaren/sftp
#   TLS    test CA /srv/pridaren/ca/ca.crt (trusted by the machine through update-ca-certificates);
#          server certificate for localhost and 127.0.0.1; its (empty) CRL served at http://127.0.0.1:2580/ca.crl
# Logs: /srv/pridaren/*.log and /srv/pridaren/dovecot/dovecot.log.
set -euo pipefail

BASE=/srv/pridaren
PASS=MotDePasse1
MAILUSER=test@pridaren.test

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() {
    for _ in $(seq 1 50); do listening "$1" && return 0; sleep 0.2; done
    echo "servers.sh: nothing listens on 127.0.0.1:$1 ($2); see $BASE" >&2; exit 1
}

# 1. Packages (the services they bring are not started: ours run with their own settings).
need=()
for p in dovecot-imapd python3-aiosmtpd python3-pyftpdlib openssh-server openssl ca-certificates; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq -o DPkg::Lock::Timeout=600
    mkpolicy=0
    [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; mkpolicy=1; }
    apt-get install -y -qq -o DPkg::Lock::Timeout=600 "${need[@]}" >/dev/null
    [ $mkpolicy = 0 ] || rm -f /usr/sbin/policy-rc.d
fi

# 2. User, folders, test CA and server certificate.
mkdir -p "$BASE"/{ca,crl,dovecot/run,mail,smtp,ftp,sftp,ssh}
id pridaren >/dev/null 2>&1 || useradd -M -d "$BASE/sftp" -s /bin/bash pridaren
echo "pridaren:$PASS" | chpasswd
chown pridaren:pridaren "$BASE/sftp" "$BASE/mail"
cd "$BASE/ca"
if [ ! -s "$BASE/crl/ca.crl" ] || [ ! -s server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PridaRen Test CA" \
        -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\ncrlDistributionPoints=URI:http://127.0.0.1:2580/ca.crl\n' > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
        -extfile server.ext -out server.crt 2>/dev/null
    # An empty CRL: MailKit checks revocation, and .NET fetches the CRL from the address above.
    printf '[ca]\ndefault_ca = t\n[t]\ndatabase = index.txt\ncrlnumber = crlnumber\ndefault_md = sha256\ndefault_crl_days = 3650\n' > ca.cnf
    : > index.txt; echo 01 > crlnumber
    openssl ca -config ca.cnf -gencrl -keyfile ca.key -cert ca.crt 2>/dev/null | openssl crl -outform DER -out "$BASE/crl/ca.crl"
    # .NET keeps CRLs by issuer name: drop one that an earlier CA of the same name left
    rm -f "$HOME/.dotnet/corefx/cryptography/crls/$(openssl x509 -in ca.crt -noout -subject_hash)."*
fi
chmod 600 ca.key server.key
if ! cmp -s ca.crt /usr/local/share/ca-certificates/pridaren-test-ca.crt; then
    cp ca.crt /usr/local/share/ca-certificates/pridaren-test-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi

listening 2580 || setsid nohup /usr/bin/python3 -m http.server 2580 --bind 127.0.0.1 --directory "$BASE/crl" \
    > "$BASE/crl.log" 2>&1 < /dev/null &

# 3. IMAP: dovecot with a configuration of its own.
echo "$MAILUSER:{PLAIN}$PASS" > "$BASE/dovecot/users"
cat > "$BASE/dovecot/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $BASE/dovecot/run
state_dir = $BASE/dovecot/state
log_path = $BASE/dovecot/dovecot.log
ssl = yes
ssl_cert = <$BASE/ca/server.crt
ssl_key = <$BASE/ca/server.key
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $BASE/dovecot/users
}
userdb {
  driver = static
  args = uid=pridaren gid=pridaren home=$BASE/mail/%u
}
mail_location = maildir:~/Maildir
namespace inbox {
  inbox = yes
  separator = /
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
}
# no growing delay after the tests' bad passwords
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
service imap-login {
  inet_listener imap {
    port = 143
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
EOF
listening 993 || /usr/sbin/dovecot -c "$BASE/dovecot/dovecot.conf"

# 4. SMTP: aiosmtpd sink with AUTH, which writes what it receives to $BASE/smtp.
cat > "$BASE/smtp.py" <<EOF
import os, ssl, time, itertools
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

OUT = "$BASE/smtp"
counter = itertools.count()

def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login == b"$MAILUSER" and auth_data.password == b"$PASS"
    return AuthResult(success=ok, handled=False)

class Sink:
    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(OUT, f"{time.time_ns()}-{next(counter)}.eml")
        head = f"X-Envelope-From: {envelope.mail_from}\r\nX-Envelope-To: {', '.join(envelope.rcpt_tos)}\r\n".encode()
        with open(name + ".tmp", "wb") as f:
            f.write(head + envelope.content)
        os.rename(name + ".tmp", name)
        return "250 OK"

ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
ctx.load_cert_chain("$BASE/ca/server.crt", "$BASE/ca/server.key")
Controller(Sink(), hostname="127.0.0.1", port=2525, tls_context=ctx, authenticator=authenticator,
           auth_require_tls=True).start()
while True:
    time.sleep(3600)
EOF
listening 2525 || setsid nohup /usr/bin/python3 "$BASE/smtp.py" > "$BASE/smtp.log" 2>&1 < /dev/null &

# 5. FTP: pyftpdlib on port 21 (the code gives FluentFTP no port).
cat > "$BASE/ftp.py" <<EOF
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer
auth = DummyAuthorizer()
auth.add_user("pridaren", "$PASS", "$BASE/ftp", perm="elradfmwMT")
FTPHandler.authorizer = auth
FTPHandler.auth_failed_timeout = 0
FTPServer(("127.0.0.1", 21), FTPHandler).serve_forever()
EOF
listening 21 || setsid nohup /usr/bin/python3 "$BASE/ftp.py" > "$BASE/ftp.log" 2>&1 < /dev/null &

# 6. SFTP: an sshd of its own on 127.0.0.1:2222, password login for pridaren only.
[ -s "$BASE/ssh/host_ed25519" ] || ssh-keygen -q -t ed25519 -N "" -f "$BASE/ssh/host_ed25519"
[ -s "$BASE/ssh/host_rsa" ] || ssh-keygen -q -t rsa -b 3072 -N "" -f "$BASE/ssh/host_rsa"
cat > "$BASE/ssh/sshd_config" <<EOF
Port 2222
ListenAddress 127.0.0.1
HostKey $BASE/ssh/host_ed25519
HostKey $BASE/ssh/host_rsa
PidFile $BASE/ssh/sshd.pid
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PermitRootLogin no
AllowUsers pridaren
Subsystem sftp internal-sftp
EOF
mkdir -p /run/sshd
listening 2222 || /usr/sbin/sshd -f "$BASE/ssh/sshd_config" -E "$BASE/sshd.log"

wait_port 143 dovecot; wait_port 993 dovecot; wait_port 2525 aiosmtpd; wait_port 21 pyftpdlib; wait_port 2222 sshd; wait_port 2580 "CRL web server"
echo "servers.sh: IMAP 143/993, SMTP 2525, FTP 21, SFTP 2222, CRL 2580 on 127.0.0.1 (files under $BASE)"
