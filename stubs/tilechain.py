#!/usr/bin/env python3
"""Stand-in (stubs/): a chain of display tiles on a serial port, for running the serial code here.

The real tiles are display devices on RS-232. This opens a pseudo-terminal, links it at each port
name given (COM3 in the working directory, or a path such as /dev/ttyUSB0), prints "ready" and
serves until stopped. Mono opens the pty as a serial port with stubs/ptyfix.c preloaded.

It speaks the two protocols the code uses, worked out from what the code sends:
- lines ending in CR (MosaicChain, MosaicDesign, frmScanAndPickPort): "<id> <command>" goes to that
  tile, a bare command to the first tile, "* <command>" to every tile with no reply; "<name>?"
  replies "<name>=<value>" from the tile's state, "<name>=<value>" sets it and replies it; the Matrix
  ("OP <id> <param>=<value>") and DHD ("(<KEY>=<value>)") lines set values the same way;
- the SOI binary protocol (SOI_UART_Protocol): connect and disconnect, and the remote calls on the
  first tile's drives, held in memory; a request past the payload limit it signs on with is refused.
Every line received (and each SOI call) is appended to the log file.

usage: tilechain.py --tiles N --log FILE PORTNAME [PORTNAME ...]
"""
import argparse
import os
import pty
import signal
import struct
import sys
import tty

# SOI protocol bytes and remote call numbers, as SOI_UART_Protocol sends them
REQ, REP, APP_REP, RPC_REP, REMOTE = ord('S'), ord('s'), ord('t'), ord('p'), ord('P')
DATA, ACK, NAK, CONNECT, ACK_CONNECT, DISCONNECT, ACK_DISCONNECT = b'AanCcDd'
SET_PROTOCOL, DRIVE_COUNT, DRIVE_INFO, DRIVE_SIZE, DRIVE_FREE = 0x0A28, 6, 7, 29, 30
FILE_OP, FILE_DELETE, FILE_CREATE, FILE_CLOSE = 45, 36, 43, 44
DIR_COUNT, DIR_ITEM, UPDATE_FIRMWARE, MAKE_RAM_DRIVE, REMOVE_RAM_DRIVE = 13, 14, 48, 66, 67
OP_WRITE = 1


class Tile:
    def __init__(self, n):
        self.state = {
            'unit.id': str(n), 'info(name)': 'AD55', 'info(date)': '2026-01-15',
            'info(time)': '10:00:00', 'info(id)': 'T%04d' % n, 'info(revision)': '1.2',
            'info(fpga)': '3.4', 'auto.id': 'off', 'mode': 'hdmi1', 'panel.select': 'AD55',
            'wall.mode': 'off', 'ptz': '0 0 0 0',
        }

    def command(self, cmd):
        """Runs one command; returns the reply line."""
        if cmd.endswith('?'):
            name = cmd[:-1].strip().lower()
            return name + '=' + self.state[name] if name in self.state else 'ERR unknown ' + name
        if '=' in cmd:
            name, value = (s.strip() for s in cmd.split('=', 1))
            self.state[name.lower()] = value
            return name.lower() + '=' + value
        return 'ERR ' + cmd


class Device:
    """The first tile's file system: drives by letter, each with its files."""
    def __init__(self):
        self.drives = {'C': {'size': 8 * 1024 * 1024, 'files': {}}}
        self.handles = {}
        self.next_handle = 1
        self.protocol = None
        self.firmware = None
        # sign-on values: retry limit, receive timer, response timer, mode bits, payload limit
        self.sign_on = (3, 2, 5, 1, 256)

    @staticmethod
    def split_path(path):
        """'C:/name' gives ('C:', 'name')."""
        d, _, name = path.rpartition('/')
        return d, name

    def files_in(self, dir_path):
        drive = self.drives.get(dir_path[:1].upper())
        return [] if drive is None else [f for f in drive['files'].values() if f['dir'] == dir_path]

    def call(self, index, a):
        """Runs one remote call on its argument bytes; returns (result, parameter bytes)."""
        if index == SET_PROTOCOL:
            self.protocol = (a[0], a[1])
            return 0, b''
        if index == DRIVE_COUNT:
            return 0, u32(len(self.drives))
        if index == DRIVE_INFO:
            i = get_u32(a, 0)
            letters = sorted(self.drives)
            return (0, bytes([ord(letters[i])]) + u32(i)) if i < len(letters) else (1, b'')
        if index in (DRIVE_SIZE, DRIVE_FREE):
            drive = self.drives.get(chr(a[0]))
            if drive is None:
                return 1, b''
            used = sum(len(f['data']) for f in drive['files'].values())
            return 0, u32(drive['size'] if index == DRIVE_SIZE else drive['size'] - used)
        if index == DIR_COUNT:
            return 0, u32(len(self.files_in(get_str(a, 0)[0])))
        if index == DIR_ITEM:
            dir_path, at = get_str(a, 0)
            i = get_u32(a, at)
            files = self.files_in(dir_path)
            if i >= len(files):
                return 1, b''
            record = file_record(files[i])
            return 0, u32(1) + u32(i) + u32(len(record)) + record
        if index == FILE_CREATE:
            dir_path, at = get_str(a, 4)
            name, after = get_str(a, at + 28)
            drive = self.drives.get(dir_path[:1].upper())
            if drive is None:
                return 1, b''
            f = {'dir': dir_path, 'name': name, 'info': get_str(a, after)[0], 'data': bytearray(),
                 'head': a[at + 8:at + 20]}
            drive['files'][dir_path + '/' + name] = f
            handle = self.next_handle
            self.next_handle += 1
            self.handles[handle] = f
            return 0, u32(handle)
        if index == FILE_OP:
            op, handle, offset, count = a[0], get_u32(a, 5), get_u32(a, 9), get_u32(a, 13)
            f = self.handles.get(handle)
            if f is None or op != OP_WRITE:
                return 1, b''
            data = f['data']
            if len(data) < offset:
                data.extend(bytes(offset - len(data)))
            data[offset:offset + count] = a[21:21 + count]
            return 0, b''
        if index == FILE_CLOSE:
            return (0, b'') if self.handles.pop(get_u32(a, 4), None) is not None else (1, b'')
        if index == FILE_DELETE:
            path = get_str(a, 0)[0]
            drive = self.drives.get(path[:1].upper())
            return (0, b'') if drive and drive['files'].pop(path, None) is not None else (1, b'')
        if index == UPDATE_FIRMWARE:
            path = get_str(a, 0)[0]
            drive = self.drives.get(path[:1].upper())
            if drive is None or path not in drive['files']:
                return 1, b''
            self.firmware = path
            return 0, b''
        if index == MAKE_RAM_DRIVE:
            self.drives.setdefault(chr(a[0]), {'size': get_u32(a, 1), 'files': {}})
            return 0, b''
        if index == REMOVE_RAM_DRIVE:
            return (0, b'') if chr(a[0]) != 'C' and self.drives.pop(chr(a[0]), None) else (1, b'')
        return 1, b''


def u32(v):
    return struct.pack('>I', v)


def get_u32(b, at):
    return struct.unpack_from('>I', b, at)[0]


def get_str(b, at):
    """A counted string (length with its terminator, text, 0); returns it and the offset after it."""
    n = get_u32(b, at)
    return b[at + 4:at + 3 + n].decode('ascii'), at + 4 + n


def put_str(s):
    return u32(len(s) + 1) + s.encode('ascii') + b'\0'


def file_record(f):
    """A directory entry as FileHeader(byte[], int) reads it: the size, the attribute, date and
    state bytes and sum kept from the create call, 8 spare bytes, then the name and info strings."""
    return u32(len(f['data'])) + bytes(f['head']) + bytes(8) + put_str(f['name']) + put_str(f['info'])


def phy(protocol, control, a=0, b=0):
    return bytes([protocol, control, REMOTE, 0]) + u32(a) + u32(b) + bytes(4)


class Chain:
    def __init__(self, n, log, fd):
        self.tiles = {i: Tile(i) for i in range(1, n + 1)}
        self.device = Device()
        self.log = log
        self.fd = fd
        self.buf = b''

    def note(self, text):
        with open(self.log, 'a') as f:
            f.write(text + '\n')

    def feed(self, data):
        self.buf += data
        while self.buf:
            b = self.buf
            if b[0] in (REQ, REP) and (len(b) < 4 or (b[2] == REMOTE and b[3] == 0)):
                if not self.soi():
                    return
                continue
            end = min((i for i in (b.find(b'\r'), b.find(b'\n')) if i >= 0), default=-1)
            if end < 0:
                return
            self.buf = b[end + 1:]
            line = b[:end].decode('latin-1').strip()
            if line:
                self.note(line)
                reply = self.line(line)
                if reply is not None:
                    os.write(self.fd, (reply + '\r').encode('latin-1'))

    def line(self, line):
        """Runs one text line; returns its reply, or None for no reply."""
        if line.startswith('(') and line.endswith(')'):      # DHD: (KEY=value) to the first tile
            return self.tiles[1].command(line[1:-1])
        words = line.split(None, 2)
        if words[0].upper() == 'OP' and len(words) == 3:     # Matrix: OP <id> <param>=<value>
            tile = self.tiles.get(int(words[1])) if words[1].isdigit() else None
            return tile.command(words[2]) if tile else None
        first, _, rest = line.partition(' ')
        if first == '*':
            for tile in self.tiles.values():
                tile.command(rest.strip())
            return None
        if first.isdigit() and rest.strip():
            tile = self.tiles.get(int(first))
            return tile.command(rest.strip()) if tile else None
        return self.tiles[1].command(line)

    def soi(self):
        """Handles one SOI frame at the head of the buffer; False while it is not all here."""
        b = self.buf
        if len(b) < 16:
            return False
        control, size = b[1], get_u32(b, 8)
        if control == DATA and len(b) < 16 + size:
            return False
        self.buf = b[16 + (size if control == DATA else 0):]
        if control == CONNECT:
            self.note('SOI connect')
            r, rt, st, m, limit = self.device.sign_on
            os.write(self.fd, bytes([REP, ACK_CONNECT, REMOTE, 0, r, rt, st, m]) + u32(limit) + bytes(4))
        elif control == DISCONNECT:
            self.note('SOI disconnect')
            os.write(self.fd, phy(REP, ACK_DISCONNECT))
        elif control == DATA and size > self.device.sign_on[4]:
            self.note('SOI payload of %d bytes refused' % size)   # past the limit it signed on with
            os.write(self.fd, phy(REP, NAK))
        elif control == DATA:
            payload = b[16:16 + size]                       # APP header, RPC header, arguments
            index = struct.unpack_from('>H', payload, 18)[0]
            self.note('SOI call %d' % index)
            result, params = self.device.call(index, payload[28:])
            rpc = bytes([RPC_REP, payload[17]]) + struct.pack('>H', index) + bytes(4) \
                + u32(1 + len(params)) + bytes([result]) + params
            app = bytes([APP_REP, REMOTE, 0, 0, 0, 0]) + payload[6:8] + u32(len(rpc)) + bytes(4)
            reply = app + rpc
            os.write(self.fd, phy(REP, ACK) + phy(REP, DATA, 0xffffffff, len(reply)) + reply)
        # the host's acknowledgement of a reply ('s' 'a') is read and dropped
        return True


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument('--tiles', type=int, default=3)
    ap.add_argument('--log', required=True)
    ap.add_argument('ports', nargs='+')
    args = ap.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)                  # kept open, so the pty stays up between the host's opens
    links = [os.path.abspath(p) for p in args.ports]
    for link in links:
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(slave), link)

    def stop(*_):
        for link in links:
            if os.path.lexists(link):
                os.remove(link)
        sys.exit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)

    chain = Chain(args.tiles, args.log, master)
    print('ready', flush=True)
    while True:
        chain.feed(os.read(master, 4096))


if __name__ == '__main__':
    main()
