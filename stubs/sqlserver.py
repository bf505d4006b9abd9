#!/usr/bin/env python3
"""Stand-in for SQL Server, not SQL Server: a small TDS 7.4 server for Back end's tests and local runs.

Usage: python3 stubs/sqlserver.py PORT db/schema.sql
It listens on 127.0.0.1:PORT, keeps the schema's tables in memory and answers SqlClient for just what
the service sends: login (no TLS, no password check), ALTER TABLE T NOCHECK/CHECK CONSTRAINT ALL (printed),
SqlBulkCopy into T, SELECT * FROM T, stored-procedure calls (printed on its output
with their parameters) and BulkTableInsert's OPENXML batch. An unknown table gives error 208.
"""
import re
import socketserver
import struct
import sys
import threading
import xml.etree.ElementTree as ET

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
tables = {}  # lower-case name -> (name, [(column, type, length)], [{column: value}])
lock = threading.Lock()


class SqlError(Exception):
    def __init__(self, number, state, message):
        super().__init__(message)
        self.number, self.state = number, state


def load_schema(path):
    for name, body in re.findall(r'CREATE TABLE (\w+)\s*\((.*?)\);', open(path).read(), re.S | re.I):
        columns = re.findall(r'(\w+)\s+(nvarchar|smallint|int)\b(?:\((\d+)\))?', body, re.I)
        tables[name.lower()] = (name, [(c, t.lower(), int(n or 0)) for c, t, n in columns], [])


def table(name):
    if name.lower() not in tables:
        raise SqlError(208, 1, "Invalid object name '%s'." % name)
    return tables[name.lower()]


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def u(self, fmt):
        return struct.unpack('<' + fmt, self.take(struct.calcsize('<' + fmt)))[0]

    def type_info(self):
        kind = self.u('B')
        self.take(7 if kind == 0xE7 else 1)  # nvarchar: max bytes, collation; INTN: length
        return kind

    def value(self, kind):
        if kind == 0xE7:
            size = self.u('H')
            return None if size == 0xFFFF else self.take(size).decode('utf-16-le')
        size = self.u('B')
        return int.from_bytes(self.take(size), 'little', signed=True) if size else None


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, count=0, kind=0xFD):
    return bytes([kind]) + struct.pack('<HHQ', status, 0, count)


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def colmetadata(columns):
    out = bytes([0x81]) + struct.pack('<H', len(columns))
    for name, kind, length in columns:
        out += struct.pack('<IH', 0, 1)  # user type, flags: nullable
        if kind == 'nvarchar':
            out += bytes([0xE7]) + struct.pack('<H', length * 2) + COLLATION
        else:
            out += bytes([0x26, 2 if kind == 'smallint' else 4])
        out += b_varchar(name)
    return out


def row(columns, values):
    out = bytes([0xD1])
    for (name, kind, length), value in zip(columns, values):
        if kind == 'nvarchar':
            data = b'' if value is None else value.encode('utf-16-le')
            out += b'\xff\xff' if value is None else struct.pack('<H', len(data)) + data
        else:
            size = 2 if kind == 'smallint' else 4
            out += b'\x00' if value is None else bytes([size]) + value.to_bytes(size, 'little', signed=True)
    return out


def result(columns, rows, status=0):
    return colmetadata(columns) + b''.join(row(columns, r) for r in rows) + done(status | DONE_COUNT, len(rows))


def bulk_metadata(name):
    name, columns, rows = table(name)
    collations = [('colid', 'int', 0), ('name', 'nvarchar', 128), ('collation_name', 'nvarchar', 128),
                  ('tds_collation', 'nvarchar', 128)]
    return (result([('', 'int', 0)], [[0]], DONE_MORE) + colmetadata(columns) + done(DONE_MORE)
            + result(collations, [[i + 1, c[0], None, None] for i, c in enumerate(columns)]))


def openxml(sql):
    name, columns, rows = table(re.search(r'DELETE (\w+) FROM', sql).group(1))
    document = re.search(r"OUTPUT, '((?:[^']|'')*)'", sql).group(1).replace("''", "'")
    root_name, element = re.search(r"OPENXML \(@hdoc, '/(\w+)/(\w+)', 1\)", sql, re.I).groups()
    root = ET.fromstring(document)
    elements = root.findall(element) if root.tag == root_name else []
    new = [{c: None if e.get(c) is None else e.get(c) if t == 'nvarchar' else int(e.get(c))
            for c, t, n in columns} for e in elements]
    keys = re.findall(r'AND \w+\.(\w+) = xmltable\.\1', sql)
    if new:
        rows[:] = [r for r in rows if keys and not any(
            all(r[k] is not None and r[k] == n[k] for k in keys) for n in new)]
    rows.extend(new)
    return done()


class Handler(socketserver.StreamRequestHandler):
    def receive(self):
        kind, data = None, b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind = header[0]
            data += self.rfile.read(struct.unpack('>H', header[2:4])[0] - 8)
            if header[1] & 0x01:
                return kind, data

    def send(self, data):
        chunks = [data[i:i + 4088] for i in range(0, len(data), 4088)] or [b'']
        for i, chunk in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, i + 1 & 0xFF, 0) + chunk)
        self.wfile.flush()

    def handle(self):
        self.bulk_table = None
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            with lock:
                try:
                    reply = self.answer(kind, data)
                except SqlError as e:
                    message = str(e)
                    reply = token(0xAA, struct.pack('<iBBH', e.number, e.state, 16, len(message))
                                  + message.encode('utf-16-le') + b_varchar('stub') + b_varchar('')
                                  + struct.pack('<i', 1)) + done(DONE_ERROR)
            self.send(reply)

    def answer(self, kind, data):
        if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION = not supported
            return bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2])
        if kind == 0x10:  # LOGIN7
            ack = bytes([1, 0x74, 0, 0, 4]) + b_varchar('stub') + bytes([16, 0, 0, 0])
            return token(0xAD, ack) + token(0xE3, bytes([7, 5]) + COLLATION + bytes([0])) + done()
        if kind == 0x06:  # ATTENTION
            return done(DONE_ATTN)
        if kind == 0x07:  # BULK LOAD: COLMETADATA as it was given, then ROW tokens
            reader = Reader(data, 1)
            infos = []
            for _ in range(reader.u('H')):
                reader.take(6)
                info = reader.type_info()
                infos.append((reader.take(reader.u('B') * 2).decode('utf-16-le'), info))
            name, columns, rows = table(self.bulk_table)
            count = 0
            while reader.u('B') == 0xD1:
                rows.append(dict({c[0]: None for c in columns}, **{n: reader.value(i) for n, i in infos}))
                count += 1
            print('bulk', self.bulk_table, count, 'rows', flush=True)
            return done(DONE_COUNT, count)
        reader = Reader(data, struct.unpack_from('<I', data)[0])  # past ALL_HEADERS
        if kind == 0x03:  # RPC
            name = reader.take(reader.u('H') * 2).decode('utf-16-le')
            reader.take(2)
            parameters = []
            while reader.pos < len(data):
                parameter = reader.take(reader.u('B') * 2).decode('utf-16-le')
                reader.take(1)
                parameters.append('%s=%s' % (parameter, reader.value(reader.type_info())))
            print('rpc', name, *parameters, flush=True)
            return done(kind=0xFE)
        sql = data[reader.pos:].decode('utf-16-le')
        match = re.search(r'ALTER TABLE (\w+) (NO)?CHECK CONSTRAINT ALL', sql, re.I)
        if match:
            table(match.group(1))
            print(match.group(0), flush=True)
            return done()
        match = re.search(r'select @@trancount; SET FMTONLY ON select \* from (\S+) SET FMTONLY OFF', sql, re.I)
        if match:
            return bulk_metadata(match.group(1))
        match = re.match(r'\s*insert bulk (\S+)', sql, re.I)
        if match:
            self.bulk_table = table(match.group(1))[0]
            return done()
        if 'OPENXML' in sql:
            return openxml(sql)
        match = re.match(r'\s*SELECT \* FROM (\w+)\s*$', sql, re.I)
        if match:
            name, columns, rows = table(match.group(1))
            return result(columns, [[r[c[0]] for c in columns] for r in rows])
        raise SqlError(102, 1, 'The stand-in does not know this statement: %s' % sql[:200])


if __name__ == '__main__':
    load_schema(sys.argv[2])
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.daemon_threads = True
    print('listening on 127.0.0.1:%s' % sys.argv[1], flush=True)
    server.serve_forever()
