"""Stand-in for SQL Server: speaks the TDS that System.Data.SqlClient uses, on 127.0.0.1, and runs
the statements on SQLite. Usage: python3 stubs/sqlserver.py DBFILE [PORT]"""
import io, re, socketserver, sqlite3, struct, sys

PROCS = {}  # lower-case name -> body
NVARCHAR = b'\xe7\x40\x1f\x09\x04\xd0\x00\x34'  # 8000 bytes, collation
u16 = lambda s: s.encode('utf-16-le')
name = lambda s: bytes([len(s)]) + u16(s)
short = lambda n: struct.pack('<H', n)
done = lambda status, command=0, count=0: struct.pack('<BHHQ', 0xFD, status, command, count)


def error(message):
    body = struct.pack('<IBB', 50000, 1, 16) + short(len(message)) + u16(message) + b'\0\0\1\0\0\0'
    return b'\xaa' + short(len(body)) + body + done(2)


def result_set(cursor):
    rows, out, kinds = cursor.fetchall(), b'\x81' + short(len(cursor.description)), []
    for i, column in enumerate(cursor.description):
        values = [row[i] for row in rows if row[i] is not None]
        types = set(map(type, values))
        kinds.append(NVARCHAR if not types or types - {int, float} else b'\x6d\x08' if float in types else bytes([0x26, 8 if any(abs(v) >> 31 for v in values) else 4]))
        out += b'\0\0\0\0\1\0' + kinds[-1] + name(column[0])
    for row in rows:
        out += b'\xd1'
        for kind, v in zip(kinds, row):
            if v is None: out += b'\xff\xff' if kind == NVARCHAR else b'\0'
            elif kind == NVARCHAR: out += short(len(u16(str(v)))) + u16(str(v))
            else: out += bytes([kind[1]]) + (struct.pack('<d', v) if kind[0] == 0x6D else v.to_bytes(kind[1], 'little', signed=True))
    return out + done(0x11, 0xC1, len(rows))


def run(db, sql, params):
    """Runs each statement of a batch or a procedure; CREATE PROCEDURE keeps the body."""
    create, out = re.match(r'\s*CREATE\s+(OR\s+ALTER\s+)?PROC(EDURE)?\s+([\w.]+).*?\bAS\b(.*)', sql, re.I | re.S), b''
    if create: PROCS[create[3].lower()] = create[4]
    try:
        for statement in [] if create else re.findall(r"(?:'[^']*'|\"[^\"]*\"|[^;'\"])+", sql):
            cursor = db.execute(statement, params)
            n = cursor.rowcount
            out += result_set(cursor) if cursor.description else done(0x11 if n >= 0 else 1, 0, max(n, 0))
    except sqlite3.Error as e:
        return out + error(str(e))
    return out + done(0)


def rpc(db, data):
    """sp_executesql (ProcID 10: statement, declarations, values) or a stored procedure by name."""
    take = data.read
    number = lambda n: int.from_bytes(take(n), 'little')
    n = number(2)
    proc = number(2) if n == 0xFFFF else take(2 * n).decode('utf-16-le').lower()
    params, _ = [], take(2)
    while key := take(1):
        key, status, kind, size = take(2 * key[0]).decode('utf-16-le').lstrip('@'), take(1), number(1), number(1)
        if kind == 0xE7:  # NVARCHAR: max length, collation, length, text
            n = take(6) and number(2)
            params.append((key, None if n == 0xFFFF else take(n).decode('utf-16-le')))
        else:  # INTN, BITN, FLTN: length, value
            v = take(number(1))
            params.append((key, None if not v else struct.unpack('<d' if size == 8 else '<f', v)[0] if kind == 0x6D else int.from_bytes(v, 'little', signed=True)))
    if proc == 10: return run(db, params[0][1], dict(params[2:]))
    return run(db, PROCS[proc], dict(params)) if proc in PROCS else error(f"Could not find stored procedure '{proc}'.")


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        db, data = sqlite3.connect(sys.argv[1], isolation_level=None), b''
        while head := self.rfile.read(8):
            data += self.rfile.read(int.from_bytes(head[2:4], 'big') - 8)
            if not head[1] & 1: continue
            body, data = data[int.from_bytes(data[:4], 'little'):], b''  # past ALL_HEADERS
            if head[0] == 0x12: reply = b'\x01\0\x0b\0\x01\x04\0\x0c\0\x01\xff\x02\x00'  # no TLS, no MARS
            elif head[0] == 0x10:
                ack = b'\x01\x74\0\0\x04' + name('sqlserver.py') + b'\x10\0\0\0'
                reply = b'\xe3\x08\0\x07\x05' + NVARCHAR[3:] + b'\0\xad' + short(len(ack)) + ack + done(0)
            else: reply = run(db, body.decode('utf-16-le'), {}) if head[0] == 1 else rpc(db, io.BytesIO(body))
            for i in range(0, len(reply), 4088):
                part = reply[i:i + 4088]
                self.wfile.write(struct.pack('>BBHI', 4, i + 4088 >= len(reply), len(part) + 8, 256) + part)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', int((sys.argv + ['1433'])[2])), Handler).serve_forever()
