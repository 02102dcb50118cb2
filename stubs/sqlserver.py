"""Stand-in for SQL Server: speaks System.Data.SqlClient's TDS on 127.0.0.1 and runs it on SQLite.
Usage: python3 stubs/sqlserver.py DBFILE [PORT]"""
import io, re, socketserver, sqlite3, struct, sys

PROCS = {}
NVARCHAR = b'\xe7\x40\x1f\x09\x04\xd0\x00\x34'
u16 = lambda s: s.encode('utf-16-le')
short = lambda n: struct.pack('<H', n)
done = lambda status, command=0, count=0: struct.pack('<BHHQ', 0xFD, status, command, count)


def error(message):
    body = struct.pack('<IBBH', 50000, 1, 16, len(message)) + u16(message) + b'\0\0\1\0\0\0'
    return b'\xaa' + short(len(body)) + body + done(2)


def result_set(cursor):
    rows, out, kinds = cursor.fetchall(), b'\x81' + short(len(cursor.description)), []
    for i, column in enumerate(cursor.description):
        values = [row[i] for row in rows if row[i] is not None]
        types = set(map(type, values))
        kinds.append(NVARCHAR if not types or types - {int, float} else b'\x6d\x08' if float in types else bytes([0x26, 4 << any(abs(v) >> 31 for v in values)]))
        out += b'\0\0\0\0\1\0' + kinds[-1] + bytes([len(column[0])]) + u16(column[0])
    for row in rows:
        out += b'\xd1'
        for kind, v in zip(kinds, row):
            if v is None: out += b'\xff\xff' if kind == NVARCHAR else b'\0'
            elif kind == NVARCHAR: v = u16(str(v)); out += short(len(v)) + v
            else: out += bytes([kind[1]]) + (struct.pack('<d', v) if kind[0] == 0x6D else v.to_bytes(kind[1], 'little', signed=True))
    return out + done(0x11, 0xC1, len(rows))


def run(db, sql, params):
    create, out = re.match(r'(?is)\s*CREATE\s+(OR\s+ALTER\s+)?PROC(EDURE)?\s+([\w.]+).*?\bAS\b(.*)', sql), b''
    if create: PROCS[create[3].lower()] = create[4]
    try:
        for statement in [] if create else re.findall(r"(?:'[^']*'|\"[^\"]*\"|[^;'\"])+", sql):
            cursor = db.execute(statement, params)
            out += result_set(cursor) if cursor.description else done(0x11 if cursor.rowcount >= 0 else 1, 0, max(cursor.rowcount, 0))
    except sqlite3.Error as e:
        return out + error(str(e))
    return out + done(0)


def rpc(db, data):  # sp_executesql (ProcID 10: SQL, declarations, values) or a procedure
    take = data.read
    number = lambda n: int.from_bytes(take(n), 'little')
    n = number(2)
    proc = number(2) if n == 0xFFFF else take(2 * n).decode('utf-16-le').lower()
    params, _ = [], take(2)
    while key := take(1):
        key, _, kind, size = take(2 * key[0]).decode('utf-16-le').lstrip('@'), take(1), number(1), number(1)
        if kind != 0xE7:
            v = take(number(1))
            v = None if not v else struct.unpack('<d' if size == 8 else '<f', v)[0] if kind == 0x6D else int.from_bytes(v, 'little', signed=True)
        elif take(6)[0] < 255:  # NVARCHAR
            v = None if (n := number(2)) == 0xFFFF else take(n).decode('utf-16-le')
        else:  # NVARCHAR(MAX)
            v = None if number(8) == 2 ** 64 - 1 else b''.join(iter(lambda: take(number(4)), b'')).decode('utf-16-le')
        params.append((key, v))
    if proc == 10: return run(db, params[0][1], dict(params[2:]))
    return run(db, PROCS[proc], dict(params)) if proc in PROCS else error(f"Could not find stored procedure '{proc}'.")


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        db, data = sqlite3.connect(sys.argv[1], isolation_level=None), b''
        while head := self.rfile.read(8):
            data += self.rfile.read(int.from_bytes(head[2:4], 'big') - 8)
            if not head[1] & 1: continue
            body, data = data[int.from_bytes(data[:4], 'little'):], b''  # past ALL_HEADERS
            if head[0] == 0x12: reply = b'\x01\0\x0b\0\x01\x04\0\x0c\0\x01\xff\x02\0'
            elif head[0] == 6: reply = done(0x20)  # attention
            elif head[0] == 0x10: reply = b'\xe3\x08\0\x07\x05' + NVARCHAR[3:] + b'\0\xad\x0a\0\x01\x74\0\0\x04\0\x10\0\0\0' + done(0)
            else: reply = run(db, body.decode('utf-16-le'), {}) if head[0] == 1 else rpc(db, io.BytesIO(body))
            for i in range(0, len(reply), 4088):
                part = reply[i:i + 4088]
                self.wfile.write(struct.pack('>BBHI', 4, i + 4088 >= len(reply), len(part) + 8, 256) + part)


class Server(socketserver.ThreadingTCPServer): allow_reuse_address = True


server = Server(('127.0.0.1', int((sys.argv + ['1433'])[2])), Handler)
print(flush=True)  # listening
server.serve_forever()
