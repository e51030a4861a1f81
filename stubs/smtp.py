#!/usr/bin/python3
# Stand-in for the mail server (not the real one): Debian's aiosmtpd on 127.0.0.1:587 with
# STARTTLS and any login, storing each message in a Maildir folder. It makes a certificate for
# smtp.yandex.ru that Mono trusts (cert-sync --user) and points that name at 127.0.0.1 in
# /etc/hosts, so the program's own host name reaches it.
# Usage: smtp.py MAILDIR
import os, ssl, subprocess, sys, time, warnings
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

HOST = 'smtp.yandex.ru'
# Kept beside Mono's own trust store, so every checkout on this machine uses the trusted one.
here = os.path.expanduser('~/.config/obnero-smtp')
cert, key = os.path.join(here, 'smtp-cert.pem'), os.path.join(here, 'smtp-key.pem')
if not os.path.exists(cert):
    os.makedirs(here, exist_ok=True)
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=' + HOST,
                    '-addext', 'subjectAltName=DNS:' + HOST, '-keyout', key, '-out', cert], check=True, capture_output=True)
subprocess.run(['cert-sync', '--user', cert], check=True, capture_output=True)
with open('/etc/hosts') as hosts:
    known = any(HOST in line.split() for line in hosts if not line.startswith('#'))
if not known:
    with open('/etc/hosts', 'a') as hosts:
        hosts.write('127.0.0.1 %s\n' % HOST)

for folder in ('tmp', 'new', 'cur'):
    os.makedirs(os.path.join(sys.argv[1], folder), exist_ok=True)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
warnings.simplefilter('ignore', DeprecationWarning)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers('DEFAULT:@SECLEVEL=0')
context.load_cert_chain(cert, key)
controller = Controller(Mailbox(sys.argv[1]), hostname='127.0.0.1', port=587, tls_context=context, require_starttls=True,
                        authenticator=lambda server, session, envelope, mechanism, data: AuthResult(success=True))
controller.start()
print('ready', flush=True)
while True:
    time.sleep(3600)
