#!/usr/bin/python3
"""FTP server stand-in for the tests and the example; it is not part of the library.

Serves folder ROOT on 127.0.0.1:PORT to user "user" with password "pass" (all rights), through
pyftpdlib's TLS_FTPHandler (AUTH TLS offered, not required) with the certificate that
stubs/setup.sh makes. Its only own code is the LIST line format, in the two styles that the
library's listing parser reads: by default the IIS "MS-DOS" one, with --unix a Unix one whose
owner and group are both "ftp". Times are UTC, as pyftpdlib's MDTM gives them.

Usage: /usr/bin/python3 stubs/ftp_server.py ROOT PORT [--unix]
"""
import os
import stat
import sys
import time

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import AbstractedFS
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

CERT_FILE = '/usr/local/share/ca-certificates/egftp-localhost.crt'
KEY_FILE = '/etc/ssl/private/egftp-localhost.key'
SIX_MONTHS = 180 * 24 * 60 * 60


def iis_line(name, st):
    date = time.strftime('%m-%d-%y  %I:%M%p', time.gmtime(st.st_mtime))
    if stat.S_ISDIR(st.st_mode):
        return '%s       <DIR>          %s' % (date, name)
    return '%s %20d %s' % (date, st.st_size, name)


def unix_line(name, st):
    if time.time() - st.st_mtime > SIX_MONTHS:
        date = time.strftime('%b %d  %Y', time.gmtime(st.st_mtime))
    else:
        date = time.strftime('%b %d %H:%M', time.gmtime(st.st_mtime))
    kind = 'd' if stat.S_ISDIR(st.st_mode) else '-'
    return '%srw-r--r-- 1 ftp ftp %d %s %s' % (kind, st.st_size, date, name)


class ListingFS(AbstractedFS):
    line_format = staticmethod(iis_line)

    def format_list(self, basedir, listing, ignore_err=True):
        for name in listing:
            try:
                st = self.lstat(os.path.join(basedir, name))
            except OSError:
                if ignore_err:
                    continue
                raise
            yield (self.line_format(name, st) + '\r\n').encode('utf8', self.cmd_channel.unicode_errors)


def main():
    root, port = sys.argv[1], int(sys.argv[2])
    if '--unix' in sys.argv[3:]:
        ListingFS.line_format = staticmethod(unix_line)
    authorizer = DummyAuthorizer()
    authorizer.add_user('user', 'pass', root, perm='elradfmwMT')
    handler = TLS_FTPHandler
    handler.certfile = CERT_FILE
    handler.keyfile = KEY_FILE
    handler.authorizer = authorizer
    handler.abstracted_fs = ListingFS
    FTPServer(('127.0.0.1', port), handler).serve_forever()


if __name__ == '__main__':
    main()
