#!/usr/bin/env python3
"""Stand-in for SQL Server on this machine (SQL Server can't be had here).

It speaks the part of TDS 7.4 that SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL
batches, RPC for sp_executesql and for stored procedures called by name) on 127.0.0.1:1433 and
runs the statements on a SQLite file, translating only the T-SQL that the project uses.
A new file is made from the schema; its CREATE PROCEDURE bodies are kept and run when called.

Usage: sqlserver.py <file.sqlite> <schema.sql>
"""
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys

PACKET_SIZE = 4096
COLLATION = b'\x09\x04\xd0\x00\x34'  # SQL_Latin1_General_CP1_CI_AS
DATETIME_TEXT = re.compile(r'\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?')
EPOCH = datetime.datetime(1900, 1, 1)
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
CURCMD = {'select': 0xC1, 'insert': 0xC3, 'delete': 0xC4, 'update': 0xC5}


def dt_text(d):
    text = d.strftime('%Y-%m-%d %H:%M:%S')
    return text + '.%03d' % (d.microsecond // 1000) if d.microsecond else text


def hour_part(part):
    if part.lower() != 'hour':
        raise ValueError('datepart not supported: ' + part)


def dateadd(part, n, d):
    hour_part(part)
    return dt_text(datetime.datetime.fromisoformat(d) + datetime.timedelta(hours=n))


def datediff(part, a, b):
    hour_part(part)
    start, end = (datetime.datetime.fromisoformat(x).replace(minute=0, second=0, microsecond=0) for x in (a, b))
    return int((end - start).total_seconds()) // 3600


def open_db(path):
    db = sqlite3.connect(path, timeout=30, isolation_level=None)
    db.create_function('DATEADD', 3, dateadd)
    db.create_function('DATEDIFF', 3, datediff)
    db.create_function('GETDATE', 0, lambda: dt_text(datetime.datetime.now()))
    db.create_function('GETUTCDATE', 0, lambda: dt_text(datetime.datetime.now(datetime.timezone.utc).replace(tzinfo=None)))
    db.execute('CREATE TABLE IF NOT EXISTS _procedures (name TEXT PRIMARY KEY, body TEXT)')
    return db


def translate(sql):
    sql = re.sub(r'(\[?srgprs\]?\.)?\[?dbo\]?\.', '', sql, flags=re.I)
    return re.sub(r'\b(DATEADD|DATEDIFF)\s*\(\s*(\w+)\s*,', r"\1('\2',", sql, flags=re.I)


def proc_name(name):
    return re.sub(r'[\[\]]', '', name).split('.')[-1].lower()


def statements(sql):
    buf = ''
    for part in sql.split(';'):
        buf += part + ';'
        if sqlite3.complete_statement(buf):
            if buf.strip(' \t\r\n;'):
                yield buf
            buf = ''
    if buf.strip(' \t\r\n;'):
        yield buf


def run(db, sql, params):
    """Runs a batch; returns a list of (columns, rows, rowcount, curcmd), one per statement."""
    proc = re.match(r'\s*CREATE\s+PROC(?:EDURE)?\s+(\S+)\s+AS\s+(?:BEGIN\b(.*)\bEND\s*;?\s*$|(.*))', sql, re.I | re.S)
    if proc:
        db.execute('INSERT OR REPLACE INTO _procedures VALUES (?, ?)', (proc_name(proc.group(1)), proc.group(2) or proc.group(3)))
        return [(None, None, -1, 0)]
    results = []
    for stmt in statements(translate(sql)):
        cur = db.execute(stmt, params)
        curcmd = CURCMD.get(stmt.split(None, 1)[0].lower(), 0)
        if cur.description:
            rows = cur.fetchall()
            results.append(([c[0] for c in cur.description], rows, len(rows), curcmd))
        else:
            results.append((None, None, cur.rowcount, curcmd))
    return results or [(None, None, -1, 0)]


def load_schema(path, schema):
    db = open_db(path)
    with open(schema) as f:
        for batch in re.split(r'^\s*GO\s*$', f.read(), flags=re.M | re.I):
            batch = re.sub(r'--[^\n]*', '', batch)
            if batch.strip():
                run(db, batch, {})
    db.close()


# ---- TDS values -------------------------------------------------------------------------------

def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def column_type(values):
    values = [v for v in values if v is not None]
    if any(isinstance(v, float) for v in values) and all(isinstance(v, (int, float)) for v in values):
        return 'float'
    if values and all(isinstance(v, int) for v in values):
        return 'int' if all(-2 ** 31 <= v < 2 ** 31 for v in values) else 'bigint'
    if values and all(isinstance(v, str) and DATETIME_TEXT.fullmatch(v) for v in values):
        return 'datetime'
    return 'nvarchar'


TYPE_INFO = {'int': b'\x26\x04', 'bigint': b'\x26\x08', 'float': b'\x6d\x08', 'datetime': b'\x6f\x08',
             'nvarchar': b'\xe7' + struct.pack('<H', 8000) + COLLATION}


def encode(kind, v):
    if kind == 'nvarchar':
        if v is None:
            return b'\xff\xff'
        data = str(v).encode('utf-16-le')
        return struct.pack('<H', len(data)) + data
    if v is None:
        return b'\x00'
    if kind == 'int':
        return b'\x04' + struct.pack('<i', v)
    if kind == 'bigint':
        return b'\x08' + struct.pack('<q', v)
    if kind == 'float':
        return b'\x08' + struct.pack('<d', v)
    d = datetime.datetime.fromisoformat(v) - EPOCH
    return b'\x08' + struct.pack('<iI', d.days, round((d.seconds + d.microseconds / 1e6) * 300))


def result_tokens(columns, rows):
    kinds = [column_type([r[i] for r in rows]) for i in range(len(columns))]
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, kind in zip(columns, kinds):
        out += struct.pack('<IH', 0, 0x0001) + TYPE_INFO[kind] + b_varchar(name)
    for r in rows:
        out += b'\xd1' + b''.join(encode(k, v) for k, v in zip(kinds, r))
    return out


def done(token, status, curcmd=0, count=0):
    return bytes([token]) + struct.pack('<HHQ', status, curcmd, count)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('sqlserver.py') + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def read_value(data, pos):
    kind = data[pos]
    if kind in (0x26, 0x6d, 0x6f):  # INTN, FLTN, DATETIMN
        size = data[pos + 2]
        raw = data[pos + 3:pos + 3 + size]
        pos += 3 + size
        if not size:
            return None, pos
        if kind == 0x26:
            return int.from_bytes(raw, 'little', signed=True), pos
        if kind == 0x6d:
            return struct.unpack('<d' if size == 8 else '<f', raw)[0], pos
        days, ticks = struct.unpack('<iI', raw)
        return dt_text(EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))), pos
    if kind == 0xe7:  # NVARCHAR
        maxlen = struct.unpack_from('<H', data, pos + 1)[0]
        pos += 8
        if maxlen != 0xFFFF:
            size = struct.unpack_from('<H', data, pos)[0]
            if size == 0xFFFF:
                return None, pos + 2
            return data[pos + 2:pos + 2 + size].decode('utf-16-le'), pos + 2 + size
        if struct.unpack_from('<Q', data, pos)[0] == 0xFFFFFFFFFFFFFFFF:
            return None, pos + 8
        pos, raw = pos + 8, b''
        while True:
            size = struct.unpack_from('<I', data, pos)[0]
            pos += 4
            if not size:
                return raw.decode('utf-16-le'), pos
            raw += data[pos:pos + size]
            pos += size
    raise ValueError('parameter type not supported: 0x%02x' % kind)


def parse_rpc(data):
    pos = struct.unpack_from('<I', data, 0)[0]  # past ALL_HEADERS
    size = struct.unpack_from('<H', data, pos)[0]
    if size == 0xFFFF:
        name = {10: 'sp_executesql'}.get(struct.unpack_from('<H', data, pos + 2)[0], '')
        pos += 4
    else:
        name = data[pos + 2:pos + 2 + size * 2].decode('utf-16-le')
        pos += 2 + size * 2
    pos += 2  # option flags
    params = []
    while pos < len(data) and data[pos] not in (0x80, 0xFF):
        size = data[pos]
        pname = data[pos + 1:pos + 1 + size * 2].decode('utf-16-le').lstrip('@')
        value, pos = read_value(data, pos + 2 + size * 2)
        params.append((pname, value))
    return name, params


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        kind, payload = None, b''
        while True:
            header = self.read(8)
            if header is None:
                return None, None
            ptype, status, length = struct.unpack('>BBH', header[:4])
            kind = kind or ptype
            payload += self.read(length - 8) or b''
            if status & 0x01:
                return kind, payload

    def read(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, payload):
        step = PACKET_SIZE - 8
        chunks = [payload[i:i + step] for i in range(0, len(payload), step)] or [b'']
        for i, chunk in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def handle(self):
        db = open_db(self.server.path)
        try:
            while True:
                kind, payload = self.receive()
                if kind is None:
                    return
                self.send(self.answer(db, kind, payload))
        finally:
            db.close()

    def answer(self, db, kind, payload):
        if kind == 0x12:  # PRELOGIN
            options = [(0, b'\x10\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
            head, body, offset = b'', b'', len(options) * 5 + 1
            for token, value in options:
                head += struct.pack('>BHH', token, offset + len(body), len(value))
                body += value
            return head + b'\xff' + body
        if kind == 0x10:  # LOGIN7
            prog = b_varchar('sqlserver.py')
            ack = b'\x01\x74\x00\x00\x04' + prog + b'\x10\x00\x00\x00'
            size = str(PACKET_SIZE)
            return (b'\xad' + struct.pack('<H', len(ack)) + ack + envchange(7, b'\x05' + COLLATION, b'\x00')
                    + envchange(4, b_varchar(size), b_varchar(size)) + done(0xFD, 0))
        if kind == 0x06:  # ATTENTION
            return done(0xFD, DONE_ATTN)
        rpc = kind == 0x03
        try:
            if kind == 0x01:  # SQL batch
                results = run(db, payload[struct.unpack_from('<I', payload, 0)[0]:].decode('utf-16-le'), {})
            elif rpc:
                name, params = parse_rpc(payload)
                values = {n: v for n, v in params}
                if name.lower() == 'sp_executesql':
                    results = run(db, params[0][1], values)
                else:
                    body = db.execute('SELECT body FROM _procedures WHERE name = ?', (proc_name(name),)).fetchone()
                    if body is None:
                        raise ValueError('Could not find stored procedure ' + name)
                    results = run(db, body[0], values)
            else:
                raise ValueError('packet type not supported: 0x%02x' % kind)
        except (sqlite3.Error, ValueError) as e:
            return error(str(e)) + done(0xFE if rpc else 0xFD, DONE_ERROR)
        out = b''
        for i, (columns, rows, count, curcmd) in enumerate(results):
            if columns:
                out += result_tokens(columns, rows)
            status = (DONE_COUNT if count >= 0 else 0) | (DONE_MORE if rpc or i < len(results) - 1 else 0)
            out += done(0xFF if rpc else 0xFD, status, curcmd, max(count, 0))
        if rpc:
            out += b'\x79' + struct.pack('<i', 0) + done(0xFE, 0)
        return out


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    path, schema = sys.argv[1], sys.argv[2]
    if not os.path.exists(path):
        load_schema(path, schema)
    server = Server(('127.0.0.1', 1433), Handler)
    server.path = path
    server.serve_forever()
