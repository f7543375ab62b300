#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which can't be had here.

It listens on 127.0.0.1 at the port it is given, speaks the part of TDS 7.4 that Mono's
System.Data.SqlClient uses (PRELOGIN, LOGIN7, SQL batches, RPC of sp_executesql), and runs the
statements on SQLite, rewriting the few SQL Server forms that SQLite does not take. A new database
file is made from the schema script that ships with the service (src/App_Data/schema.sql).

usage: tds_standin.py PORT DATABASE_FILE SCHEMA_SQL
"""
import datetime
import os
import re
import socketserver
import sqlite3
import struct
import sys

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096
EPOCH = datetime.datetime(1900, 1, 1)
DATETIME_FORMATS = ("%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M:%S.%f", "%Y-%m-%dT%H:%M:%S", "%Y-%m-%dT%H:%M:%S.%f",
                    "%m/%d/%Y %H:%M:%S", "%m/%d/%Y %I:%M:%S %p", "%Y-%m-%d", "%m/%d/%Y")


def parse_datetime(text):
    """A datetime from the text forms SQL Server takes for one, or None."""
    if isinstance(text, bytes):
        text = text.decode()
    for form in DATETIME_FORMATS:
        try:
            return datetime.datetime.strptime(str(text).strip(), form)
        except ValueError:
            pass
    return None


def sqlserver_convert(value, style):
    """CONVERT(nvarchar(n), value, style) for the date styles 101 (mm/dd/yyyy), 108 (hh:mi:ss) and 120."""
    when = parse_datetime(value) if value is not None else None
    if when is None:
        return None if value is None else str(value)
    return when.strftime("%m/%d/%Y" if style == 101 else "%H:%M:%S" if style == 108 else "%Y-%m-%d %H:%M:%S")


def charindex(needle, haystack):
    """SQL Server's charindex: 1-based position, 0 when absent, case-insensitive like the default collation."""
    if needle is None or haystack is None:
        return None
    return str(haystack).lower().find(str(needle).lower()) + 1


sqlite3.register_converter("BIT", lambda raw: raw.strip().lower() not in (b"0", b"false", b""))
sqlite3.register_converter("DATETIME", lambda raw: parse_datetime(raw) or raw.decode())

LITERAL = re.compile(r"(?i)(\bN)?'(?:[^']|'')*'")
CONVERT = re.compile(r"(?i)\bconvert\s*\(\s*nvarchar\s*\(\s*\d+\s*\)\s*,\s*([^,()]+?)\s*,\s*(\d+)\s*\)")
TOP = re.compile(r"(?i)\bselect\s+top\s+(\d+)\s+")


def rewrite(sql):
    """The SQL Server forms of the service's SQL in SQLite's words."""
    literals = []

    def keep(match):
        literals.append(match.group(0)[1:] if match.group(1) else match.group(0))  # N'...' is '...'
        return "\x00%d\x00" % (len(literals) - 1)

    sql = LITERAL.sub(keep, sql)
    sql = sql.replace("+", "||")
    sql = CONVERT.sub(r"sqlserver_convert(\1, \2)", sql)
    sql = re.sub(r"(?i)nvarchar\s*\(\s*max\s*\)", "nvarchar", sql)
    while True:
        match = TOP.search(sql)
        if not match:
            break
        end, depth = match.end(), 0
        while end < len(sql) and not (sql[end] == ")" and depth == 0):
            depth += {"(": 1, ")": -1}.get(sql[end], 0)
            end += 1
        sql = sql[:match.start()] + "select " + sql[match.end():end] + " LIMIT " + match.group(1) + sql[end:]
    return re.sub("\x00(\\d+)\x00", lambda m: literals[int(m.group(1))], sql)


def open_database(path, schema):
    db = sqlite3.connect(path, detect_types=sqlite3.PARSE_DECLTYPES, isolation_level=None, timeout=30)
    db.create_function("charindex", 2, charindex)
    db.create_function("sqlserver_convert", 2, sqlserver_convert)
    if schema is not None:
        with open(schema, encoding="utf-8") as script:
            db.executescript(rewrite(script.read()))
        # SQL Server stores the text given for a datetime column as a date; here it is kept as sortable text
        for table, column in db.execute("SELECT m.name, c.name FROM sqlite_master m, pragma_table_info(m.name) c "
                                        "WHERE m.type = 'table' AND upper(c.type) = 'DATETIME'").fetchall():
            db.execute('CREATE TRIGGER "{0}_{1}" AFTER INSERT ON "{0}" BEGIN UPDATE "{0}" SET "{1}" = '
                       'sqlserver_convert(NEW."{1}", 120) WHERE rowid = NEW.rowid; END'.format(table, column))
    return db


# ---- TDS encoding of replies ----

def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(data) // 2) + data


def done(status=0, count=0):
    return b"\xFD" + struct.pack("<HHQ", status, 0, count)


def error(message, number=50000):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("standin") + b_varchar("") + \
        struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body + done(0x0002)


def column_kind(values):
    """The TDS type that a column's values are sent as."""
    present = [v for v in values if v is not None]
    if present and all(isinstance(v, bool) for v in present):
        return "bit"
    if present and all(isinstance(v, datetime.datetime) for v in present):
        return "datetime"
    if present and all(isinstance(v, int) and not isinstance(v, bool) for v in present):
        return "int" if all(-2 ** 31 <= v < 2 ** 31 for v in present) else "bigint"
    if present and all(isinstance(v, (int, float)) and not isinstance(v, bool) for v in present):
        return "float"
    if any(len(str(v)) > 4000 for v in present):
        return "nvarchar(max)"
    return "nvarchar"


TYPE_INFO = {"bit": b"\x68\x01", "datetime": b"\x6F\x08", "int": b"\x26\x04", "bigint": b"\x26\x08",
             "float": b"\x6D\x08", "nvarchar": b"\xE7\x40\x1F" + COLLATION, "nvarchar(max)": b"\xE7\xFF\xFF" + COLLATION}


def encode_value(kind, value):
    if kind in ("bit", "datetime", "int", "bigint", "float") and value is None:
        return b"\x00"
    if kind == "bit":
        return b"\x01" + bytes([1 if value else 0])
    if kind == "datetime":
        delta = value - EPOCH
        ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
        return b"\x08" + struct.pack("<iI", delta.days, ticks)
    if kind == "int":
        return b"\x04" + struct.pack("<i", value)
    if kind == "bigint":
        return b"\x08" + struct.pack("<q", value)
    if kind == "float":
        return b"\x08" + struct.pack("<d", float(value))
    if kind == "nvarchar":
        if value is None:
            return b"\xFF\xFF"
        data = str(value).encode("utf-16-le")
        return struct.pack("<H", len(data)) + data
    if value is None:
        return b"\xFF" * 8
    data = str(value).encode("utf-16-le")
    return struct.pack("<QI", len(data), len(data)) + data + b"\x00\x00\x00\x00"


def result_set(description, rows):
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(description))]
    out = bytearray(b"\x81" + struct.pack("<H", len(description)))
    for column, kind in zip(description, kinds):
        out += struct.pack("<IH", 0, 0x0001) + TYPE_INFO[kind] + b_varchar(column[0])
    for row in rows:
        out += b"\xD1" + b"".join(encode_value(kind, value) for kind, value in zip(kinds, row))
    return bytes(out) + done(0x0010, len(rows))


# ---- TDS decoding of requests ----

class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, form):
        return struct.unpack(form, self.take(struct.calcsize(form)))[0]

    def skip_all_headers(self):
        self.take(self.unpack("<I") - 4)

    def text(self, nbytes):
        return self.take(nbytes).decode("utf-16-le")


def read_parameter(reader):
    """Name and value of one RPC parameter."""
    name = reader.text(2 * reader.unpack("<B"))
    reader.unpack("<B")  # status
    kind = reader.unpack("<B")
    if kind == 0xE7:  # NVARCHAR
        max_length = reader.unpack("<H")
        reader.take(5)
        if max_length == 0xFFFF:  # NVARCHAR(MAX), sent as PLP chunks
            if reader.unpack("<Q") == 0xFFFFFFFFFFFFFFFF:
                return name, None
            data = b""
            while True:
                chunk = reader.unpack("<I")
                if chunk == 0:
                    break
                data += reader.take(chunk)
        else:
            length = reader.unpack("<H")
            if length == 0xFFFF:
                return name, None
            data = reader.take(length)
        return name, data.decode("utf-16-le")
    if kind == 0x63:  # NTEXT: a statement of over 4000 characters
        reader.unpack("<I")
        reader.take(5)
        length = reader.unpack("<I")
        return name, None if length == 0xFFFFFFFF else reader.take(length).decode("utf-16-le")
    if kind == 0x26:  # INTN
        reader.unpack("<B")
        length = reader.unpack("<B")
        return name, int.from_bytes(reader.take(length), "little", signed=True) if length else None
    raise ValueError("parameter type 0x%02X is not supported by the stand-in" % kind)


def read_rpc(payload):
    """Statement and parameters of an RPC of sp_executesql."""
    reader = Reader(payload)
    reader.skip_all_headers()
    name_length = reader.unpack("<H")
    if name_length == 0xFFFF:
        reader.unpack("<H")  # procedure id 10: sp_executesql
    else:
        reader.text(2 * name_length)
    reader.unpack("<H")  # option flags
    _, statement = read_parameter(reader)
    parameters = {}
    if reader.pos < len(payload):
        read_parameter(reader)  # declarations
    while reader.pos < len(payload):
        name, value = read_parameter(reader)
        parameters[name.lstrip("@")] = value
    return statement, parameters


# ---- the server ----

class Session(socketserver.BaseRequestHandler):
    def receive(self):
        """Type and payload of the next client message, or None when the client has gone."""
        payload, kind = b"", None
        while True:
            header = self.exact(8)
            if header is None:
                return None
            kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
            payload += self.exact(length - 8) or b""
            if status & 0x01:
                return kind, payload

    def exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload):
        room = PACKET_SIZE - 8
        chunks = [payload[i:i + room] for i in range(0, len(payload), room)] or [b""]
        for number, chunk in enumerate(chunks, 1):
            status = 0x01 if number == len(chunks) else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, status, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        db = open_database(self.server.database, None)
        try:
            while True:
                message = self.receive()
                if message is None:
                    return
                kind, payload = message
                if kind == 0x12:
                    self.send(bytes([0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                     0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02]))
                elif kind == 0x10:
                    collation = b"\x07\x05" + COLLATION + b"\x00"
                    ack = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("SQL Server stand-in") + \
                        bytes([15, 0, 0x07, 0xD0])
                    self.send(b"\xE3" + struct.pack("<H", len(collation)) + collation +
                              b"\xAD" + struct.pack("<H", len(ack)) + ack + done())
                elif kind == 0x01:
                    reader = Reader(payload)
                    reader.skip_all_headers()
                    self.send(self.execute(db, reader.text(len(payload) - reader.pos), {}))
                elif kind == 0x03:
                    statement, parameters = read_rpc(payload)
                    self.send(self.execute(db, statement, parameters))
                elif kind == 0x06:
                    self.send(done(0x0020))
        finally:
            db.close()

    @staticmethod
    def execute(db, statement, parameters):
        try:
            cursor = db.execute(rewrite(statement), parameters)
            if cursor.description is None:
                return done(0x0010, max(cursor.rowcount, 0))
            return result_set(cursor.description, cursor.fetchall())
        except (sqlite3.Error, ValueError, OverflowError) as failure:
            return error(str(failure))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    port, database, schema = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    if not os.path.exists(database):
        open_database(database, schema).close()
    server = Server(("127.0.0.1", port), Session)
    server.database = database
    print("SQL Server stand-in on 127.0.0.1:%d, database %s" % (port, database), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
