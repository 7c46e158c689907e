#!/usr/bin/python3
# Stand-in for a MongoDB server, used by the tests and the example of this library.
#
# It is NOT a MongoDB server. It speaks just enough of the MongoDB wire protocol (an
# OP_QUERY handshake, then OP_MSG commands) for the .NET MongoDB.Driver to talk to it, and
# hands the real work of every command to mongomock (Debian's python3-mongomock), which
# keeps all data in memory for the life of the process. Where mongomock's answers differ
# from a real server's in ways the driver's queries meet, the "mends" below patch it.
#
# Usage: /usr/bin/python3 stubs/mongod.py PORT      (listens on 127.0.0.1:PORT only)
# Set MONGOD_STUB_DEBUG=1 to log every command and answer to stderr.
import copy
import datetime
import decimal
import itertools
import math
import numbers
import os
import socketserver
import struct
import sys
import threading
import traceback

import bson
from bson.binary import UuidRepresentation
from bson.codec_options import CodecOptions, TypeCodec, TypeRegistry
from bson.decimal128 import Decimal128
from bson.int64 import Int64
import mongomock
from mongomock import aggregate as mm_aggregate
from mongomock import collection as mm_collection
from mongomock import filtering as mm_filtering
from mongomock import helpers as mm_helpers

# ---------------------------------------------------------------- BSON
# C# decimals travel as Decimal128, but mongomock can only do arithmetic on Python Decimals:
# Decimal128 decodes to Decimal (34 digits, as Decimal128 has) and Decimal encodes back.
# Datetimes stay naive UTC, the way mongomock stores and compares them; binary UUIDs
# (subtypes 3 and 4) stay Binary so that they go back out with the subtype they came with.
decimal.DefaultContext.prec = 34
decimal.setcontext(decimal.Context(prec=34))

class DecimalCodec(TypeCodec):
    python_type, bson_type = decimal.Decimal, Decimal128

    def transform_python(self, value):
        return Decimal128(value)

    def transform_bson(self, value):
        return value.to_decimal()

CODEC = CodecOptions(tz_aware=False, type_registry=TypeRegistry([DecimalCodec()]),
                     uuid_representation=UuidRepresentation.UNSPECIFIED)

# ---------------------------------------------------------------- mends
class _BSON(object):
    # mongomock checks documents with bson.BSON.encode: with our codec (so Decimals pass), and
    # without refusing dotted field names, which servers accept since 5.0.
    @staticmethod
    def encode(document, check_keys=False, codec_options=None):
        return bson.BSON.encode(document, False, CODEC)

mm_collection.BSON = _BSON

def _plain(value):
    return value.to_decimal() if isinstance(value, Decimal128) else value

def _extreme(pick):
    # $min/$max in BSON order (mongomock uses Python's, which fails on documents or None).
    def op(values):
        values = [v for v in values if v is not None]
        return pick(values, key=mm_filtering.BsonComparable) if values else None
    return op

def _avg(values):
    # The mean of decimals is a decimal (mongomock divides by a float, which Decimal refuses).
    values = [v for v in values if isinstance(v, numbers.Number) and not isinstance(v, bool)]
    if not values:
        return None
    if any(isinstance(v, decimal.Decimal) for v in values):
        return sum(decimal.Decimal(str(v)) if isinstance(v, float) else v
                   for v in values) / len(values)
    return sum(values) / float(len(values))

_sum = mm_aggregate._GROUPING_OPERATOR_MAP['$sum']   # gives Decimal128, which it can't sort
mm_aggregate._GROUPING_OPERATOR_MAP.update({
    '$sum': lambda values: _plain(_sum(values)), '$avg': _avg,
    '$min': _extreme(min), '$max': _extreme(max)})

def _convert(kind):
    # $toDouble, $toBool, $toDecimal (LINQ casts); mongomock lacks the first two.
    def convert(parser, arg):
        try:
            value = parser.parse(arg)
        except KeyError:
            return None
        if isinstance(value, datetime.datetime):
            value = (value - datetime.datetime(1970, 1, 1)) // datetime.timedelta(milliseconds=1)
        if value is None or kind is bool:
            return None if value is None else bool(value)
        return decimal.Decimal(str(value)) if kind is decimal.Decimal else kind(value)
    return convert

def _sort_array(parser, arg):
    # $sortArray (LINQ's g.OrderBy(..).First() in a group), which mongomock lacks.
    items, sort_by = parser.parse(arg['input']), arg['sortBy']
    if not isinstance(items, list):
        return None
    items = list(items)
    if isinstance(sort_by, dict):
        for key, direction in reversed(list(sort_by.items())):
            items.sort(key=lambda d, k=key: mm_filtering.resolve_sort_key(k, d),
                       reverse=direction < 0)
    else:
        items.sort(key=mm_filtering.BsonComparable, reverse=sort_by < 0)
    return items

def _array_end(index):
    # $first / $last of an array (mongomock only knows them as $group accumulators).
    def pick(parser, arg):
        try:
            items = parser.parse(arg[0] if isinstance(arg, list) and len(arg) == 1 else arg)
        except KeyError:
            return None
        return items[index] if isinstance(items, list) and items else None
    return pick

def _any_element_true(parser, arg):
    # $anyElementTrue (LINQ's list.Any(x => x == field) in a filter), which mongomock lacks;
    # false, null and zero are the false values, as on a server.
    items = parser.parse(arg[0] if isinstance(arg, list) and len(arg) == 1 else arg)
    return any(v is not None and v is not False and v != 0 for v in items)

EXTRA_EXPRESSIONS = {
    '$toDouble': _convert(float), '$toBool': _convert(bool),
    '$toDecimal': _convert(decimal.Decimal), '$sortArray': _sort_array,
    '$first': _array_end(0), '$last': _array_end(-1), '$anyElementTrue': _any_element_true}
_parse = mm_aggregate._Parser.parse

def _parse_more(self, expression):
    if isinstance(expression, dict) and len(expression) == 1:
        operator = next(iter(expression))
        if operator in EXTRA_EXPRESSIONS:
            return EXTRA_EXPRESSIONS[operator](self, expression[operator])
    return _parse(self, expression)

mm_aggregate._Parser.parse = _parse_more

def _mul_updater(doc, field, value):
    # $mul, which mongomock lacks; a missing field becomes 0.
    if isinstance(doc, list):
        doc[int(field)] *= value
    elif isinstance(doc, dict):
        doc[field] = doc.get(field, 0) * value

def _extreme_updater(pick):
    # $max/$min updates in BSON order (mongomock uses Python's).
    def update(doc, field, value):
        if isinstance(doc, dict):
            doc[field] = pick(doc[field], value, key=mm_filtering.BsonComparable) \
                if field in doc else value
    return update

mm_collection._updaters.update({
    '$mul': _mul_updater, '$max': _extreme_updater(max), '$min': _extreme_updater(min)})

def _mod(value, spec):
    # The {$mod: [divisor, remainder]} query operator, which mongomock lacks.
    if isinstance(value, bool) or not isinstance(value, numbers.Number):
        return False
    return math.fmod(int(value), int(spec[0])) == int(spec[1])

mm_filtering._filterer_inst._operator_map['$mod'] = \
    mm_filtering._not_nothing_and(mm_filtering._list_expand(_mod))

def mend_pipeline(pipeline):
    """Rewrite stages mongomock gets wrong into equivalent ones it gets right."""
    out = []
    for stage in pipeline:
        if '$project' in stage:   # {_v: null} (from LINQ's Any()) means the value null
            stage = {'$project': {k: {'$literal': None} if v is None else v
                                  for k, v in stage['$project'].items()}}
        if '$sortByCount' in stage:
            out.append({'$group': {'_id': stage['$sortByCount'], 'count': {'$sum': 1}}})
            stage = {'$sort': {'count': -1}}
        out.append(stage)
    return out

def id_first(doc):
    # mongomock's projections put _id last; a server keeps it first.
    if doc is None or '_id' not in doc:
        return doc
    return dict([('_id', doc['_id'])] + [(k, v) for k, v in doc.items() if k != '_id'])

# ---------------------------------------------------------------- state and errors
DEBUG = bool(os.environ.get('MONGOD_STUB_DEBUG'))
CLIENT = mongomock.MongoClient()
LOCK = threading.Lock()           # one command at a time reaches mongomock
CURSORS = {}                      # cursor id -> (namespace, documents not yet returned)
_cursor_ids = itertools.count(1000)
_connection_ids = itertools.count(1)
_request_ids = itertools.count(1)
CODE_NAMES = {2: 'BadValue', 9: 'FailedToParse', 26: 'NamespaceNotFound', 27: 'IndexNotFound',
              43: 'CursorNotFound', 48: 'NamespaceExists', 59: 'CommandNotFound',
              66: 'ImmutableField', 72: 'InvalidOptions', 85: 'IndexOptionsConflict',
              86: 'IndexKeySpecsConflict', 238: 'NotImplemented', 11000: 'DuplicateKey'}

def fail(code, message):
    raise mongomock.OperationFailure(message, code)

def error_reply(code, message):
    return {'ok': 0.0, 'errmsg': message, 'code': code,
            'codeName': CODE_NAMES.get(code, 'UnknownError')}

def error_code(exc):
    if isinstance(exc, mongomock.DuplicateKeyError):
        return 11000
    if isinstance(getattr(exc, 'code', None), int):
        return exc.code
    return 238 if isinstance(exc, NotImplementedError) else 2

def coll_of(db, body, key):
    if not isinstance(body[key], str):
        fail(2, 'collection name must be a string')
    return CLIENT[db][body[key]]

def exists(db, name):
    return name in CLIENT[db].list_collection_names()

# ---------------------------------------------------------------- cursors
def cursor_reply(ns, docs, batch_size=None, single_batch=False, first=True):
    docs = list(docs)
    n = batch_size if batch_size is not None and batch_size >= 0 else len(docs)
    if first and batch_size is None:
        n = min(n, 101)           # a server's default first batch
    batch, rest = docs[:n], docs[n:]
    cid = 0
    if rest and not single_batch:
        cid = next(_cursor_ids)
        CURSORS[cid] = (ns, rest)
    return {'cursor': {'id': Int64(cid), 'ns': ns,
                       'firstBatch' if first else 'nextBatch': batch}, 'ok': 1.0}

def batch_size_of(body):
    size = (body.get('cursor') or {}).get('batchSize', body.get('batchSize'))
    return None if size is None else int(size)

def cmd_getmore(db, body):
    cid = int(body['getMore'])
    if cid not in CURSORS:
        fail(43, 'cursor id %d not found' % cid)
    ns, docs = CURSORS.pop(cid)
    return cursor_reply(ns, docs, body.get('batchSize') or None, first=False)

def cmd_killcursors(db, body):
    found = [Int64(c) for c in body.get('cursors', []) if CURSORS.pop(int(c), None)]
    missing = [Int64(c) for c in body.get('cursors', []) if c not in found]
    return {'cursorsKilled': found, 'cursorsNotFound': missing, 'cursorsAlive': [],
            'cursorsUnknown': [], 'ok': 1.0}

# ---------------------------------------------------------------- handshake and admin
def cmd_hello(db, body, conn_id=0):
    return {'helloOk': True, 'isWritablePrimary': True, 'ismaster': True,
            'maxBsonObjectSize': 16777216, 'maxMessageSizeBytes': 48000000,
            'maxWriteBatchSize': 100000, 'logicalSessionTimeoutMinutes': 30,
            'localTime': datetime.datetime.now(datetime.timezone.utc), 'connectionId': conn_id,
            'minWireVersion': 0, 'maxWireVersion': 17, 'readOnly': False, 'ok': 1.0}

def cmd_buildinfo(db, body):
    return {'version': '6.0.0', 'versionArray': [6, 0, 0, 0], 'gitVersion': 'mongomock',
            'bits': 64, 'maxBsonObjectSize': 16777216, 'ok': 1.0}

def cmd_ok(db, body):
    return {'ok': 1.0}

def cmd_listdatabases(db, body):
    dbs = [{'name': n, 'sizeOnDisk': 0, 'empty': False} for n in CLIENT.list_database_names()]
    dbs = [d for d in dbs if mm_filtering.filter_applies(body.get('filter') or {}, d)]
    return {'databases': dbs, 'totalSize': 0, 'ok': 1.0}

# ---------------------------------------------------------------- writes
def pipeline_update(coll, query, pipeline, multi, upsert):
    """An update given as an aggregation pipeline: run it over each matched document."""
    def run(doc):
        return list(mm_aggregate.process_pipeline([dict(doc)], coll.database, pipeline, None))[0]
    docs = list(coll.find(query, limit=0 if multi else 1))
    modified = 0
    for doc in docs:
        new = dict(run(doc), _id=doc['_id'])
        if new != doc:
            coll.replace_one({'_id': doc['_id']}, new)
            modified += 1
    if docs or not upsert:
        return {'n': len(docs), 'nModified': modified, 'upserted': None}
    new = run({k: v for k, v in query.items() if not k.startswith('$') and not (
        isinstance(v, dict) and any(x.startswith('$') for x in v))})
    new.setdefault('_id', bson.ObjectId())
    coll.insert_one(new)
    return {'n': 1, 'nModified': 0, 'upserted': new['_id']}

def apply_update(coll, query, update, multi, upsert, array_filters):
    if isinstance(update, list):
        return pipeline_update(coll, query, update, multi, upsert)
    if any(k.startswith('$') for k in update):
        method = coll.update_many if multi else coll.update_one
        return method(query, update, upsert=upsert, array_filters=array_filters).raw_result
    if multi:
        fail(9, 'multi update is not supported for replacement-style update')
    # mongomock would apply a replacement with another _id before refusing it.
    if '_id' in update:
        for doc in coll.find(query, {'_id': 1}, limit=1):
            if doc['_id'] != update['_id']:
                fail(66, "After applying the update, the (immutable) field '_id' "
                                   "was found to have been altered to _id: %r" % update['_id'])
    return coll.replace_one(query, update, upsert=upsert).raw_result

def do_update(coll, query, update, multi=False, upsert=False, array_filters=None):
    # mongomock changes a document operator by operator and leaves it half updated when one
    # fails; a server leaves it as it was, so the matched documents are put back on failure.
    keys = [mm_helpers.hashdict(d['_id']) if isinstance(d['_id'], dict) else d['_id']
            for d in coll.find(query, {'_id': 1}, limit=0 if multi else 1)]
    saved = {key: copy.deepcopy(coll._store[key]) for key in keys}
    try:
        return apply_update(coll, query, update, multi, upsert, array_filters)
    except Exception:
        for key, doc in saved.items():
            coll._store[key] = doc
        raise

def run_writes(body, items, write, reply):
    """write() each statement; failures become writeErrors, and an ordered batch stops."""
    for i, item in enumerate(items):
        try:
            write(i, item, reply)
        except Exception as exc:  # pylint: disable=broad-except
            reply.setdefault('writeErrors', []).append(
                {'index': i, 'code': error_code(exc), 'errmsg': str(exc)})
            if body.get('ordered', True):
                break
    return reply

def cmd_insert(db, body):
    coll = coll_of(db, body, 'insert')

    def write(i, doc, reply):
        coll.insert_one(doc)
        reply['n'] += 1
    return run_writes(body, body.get('documents', []), write, {'n': 0, 'ok': 1.0})

def cmd_update(db, body):
    coll = coll_of(db, body, 'update')

    def write(i, spec, reply):
        raw = do_update(coll, spec.get('q') or {}, spec['u'], spec.get('multi', False),
                        spec.get('upsert', False), spec.get('arrayFilters'))
        reply['n'] += raw['n']
        reply['nModified'] += raw['nModified']
        if raw.get('upserted') is not None:
            reply.setdefault('upserted', []).append({'index': i, '_id': raw['upserted']})
    return run_writes(body, body.get('updates', []), write, {'n': 0, 'nModified': 0, 'ok': 1.0})

def cmd_delete(db, body):
    coll = coll_of(db, body, 'delete')

    def write(i, spec, reply):
        remove = coll.delete_one if spec.get('limit', 0) == 1 else coll.delete_many
        reply['n'] += remove(spec.get('q') or {}).deleted_count
    return run_writes(body, body.get('deletes', []), write, {'n': 0, 'ok': 1.0})

def cmd_findandmodify(db, body):
    coll = coll_of(db, body, 'findAndModify')
    query, fields, update = body.get('query') or {}, body.get('fields') or None, body.get('update')
    found = list(coll.find(query, sort=list((body.get('sort') or {}).items()) or None, limit=1))
    target = found[0]['_id'] if found else None
    value = id_first(coll.find_one({'_id': target}, fields)) if found else None
    if body.get('remove'):
        if found:
            coll.delete_one({'_id': target})
        return {'lastErrorObject': {'n': len(found)}, 'value': value, 'ok': 1.0}
    if update is None:
        fail(9, 'Either an update or remove=true must be specified')
    last = {'n': len(found), 'updatedExisting': bool(found)}
    if found:
        do_update(coll, {'_id': target}, update)
    elif body.get('upsert'):
        target = do_update(coll, query, update, upsert=True)['upserted']
        last.update(n=1, upserted=target)
    if body.get('new'):
        value = id_first(coll.find_one({'_id': target}, fields)) if target is not None else None
    return {'lastErrorObject': last, 'value': value, 'ok': 1.0}

# ---------------------------------------------------------------- reads
def cmd_find(db, body):
    coll = coll_of(db, body, 'find')
    limit = int(body.get('limit') or 0)
    docs = [id_first(d) for d in coll.find(
        body.get('filter') or {}, body.get('projection') or None, skip=int(body.get('skip') or 0),
        limit=abs(limit), sort=list((body.get('sort') or {}).items()) or None)]
    return cursor_reply('%s.%s' % (db, coll.name), docs, batch_size_of(body),
                        bool(body.get('singleBatch')) or limit < 0)

def cmd_aggregate(db, body):
    if not isinstance(body['aggregate'], str):
        fail(238, 'database-level aggregate is not supported by the stand-in')
    coll = coll_of(db, body, 'aggregate')
    docs = coll.aggregate(mend_pipeline(body.get('pipeline', [])))
    return cursor_reply('%s.%s' % (db, coll.name), docs, batch_size_of(body))

def cmd_count(db, body):
    kwargs = {'skip': int(body.get('skip') or 0)}
    if body.get('limit'):
        kwargs['limit'] = abs(int(body['limit']))
    n = coll_of(db, body, 'count').count_documents(body.get('query') or {}, **kwargs)
    return {'n': n, 'ok': 1.0}

def cmd_distinct(db, body):
    values = coll_of(db, body, 'distinct').distinct(body['key'], body.get('query') or {})
    return {'values': sorted(values, key=mm_filtering.BsonComparable), 'ok': 1.0}

# ---------------------------------------------------------------- collections and indexes
def cmd_create(db, body):
    if exists(db, body['create']):
        fail(48, 'Collection %s.%s already exists.' % (db, body['create']))
    CLIENT[db].create_collection(body['create'])
    return {'ok': 1.0}

def cmd_drop(db, body):
    if not exists(db, body['drop']):     # as servers from 7.0 answer (6.0 said ns not found)
        return {'ok': 1.0}
    was = len(list(CLIENT[db][body['drop']].list_indexes()))
    CLIENT[db].drop_collection(body['drop'])
    return {'nIndexesWas': was, 'ns': '%s.%s' % (db, body['drop']), 'ok': 1.0}

def cmd_dropdatabase(db, body):
    CLIENT.drop_database(db)
    return {'dropped': db, 'ok': 1.0}

def cmd_listcollections(db, body):
    docs = [{'name': n, 'type': 'collection', 'options': {}, 'info': {'readOnly': False}}
            for n in sorted(CLIENT[db].list_collection_names())]
    docs = [d for d in docs if mm_filtering.filter_applies(body.get('filter') or {}, d)]
    if body.get('nameOnly'):
        docs = [{'name': d['name'], 'type': d['type']} for d in docs]
    return cursor_reply('%s.$cmd.listCollections' % db, docs, batch_size_of(body))

INDEX_OPTIONS = ('unique', 'sparse', 'expireAfterSeconds', 'partialFilterExpression')

def cmd_createindexes(db, body):
    coll = coll_of(db, body, 'createIndexes')
    created = not exists(db, coll.name)
    if created:
        CLIENT[db].create_collection(coll.name)
    before = len(list(coll.list_indexes()))
    for spec in body.get('indexes', []):
        keys = list(spec['key'].items())
        name = spec.get('name') or '_'.join('%s_%s' % kv for kv in keys)
        if keys == [('_id', 1)] and name == '_id_':
            continue  # every collection has this index already, as on a server
        for other in coll.list_indexes():
            if other['name'] != name and list(other['key'].items()) == keys:
                if all(other.get(o) == spec.get(o) for o in INDEX_OPTIONS):
                    fail(85, 'Index already exists with a different name: %s'
                                       % other['name'])
                fail(86, 'An existing index has the same key pattern but '
                                   'different options: %s' % other['name'])
        try:
            coll.create_index(keys, name=name,
                              **{o: spec[o] for o in INDEX_OPTIONS if spec.get(o) is not None})
        except mongomock.OperationFailure as exc:
            if isinstance(exc, mongomock.DuplicateKeyError):
                raise
            fail(86, str(exc))
    return {'createdCollectionAutomatically': created, 'numIndexesBefore': before,
            'numIndexesAfter': len(list(coll.list_indexes())), 'ok': 1.0}

def cmd_listindexes(db, body):
    coll = coll_of(db, body, 'listIndexes')
    if not exists(db, coll.name):
        fail(26, 'ns does not exist: %s.%s' % (db, coll.name))
    return cursor_reply('%s.%s' % (db, coll.name), list(coll.list_indexes()), batch_size_of(body))

def cmd_dropindexes(db, body):
    coll = coll_of(db, body, 'dropIndexes')
    if not exists(db, coll.name):
        fail(26, 'ns not found %s.%s' % (db, coll.name))
    names, target = [i['name'] for i in coll.list_indexes()], body.get('index')
    if target == '*':
        coll.drop_indexes()
    elif target not in names or target == '_id_':
        fail(27 if target not in names else 72, 'cannot drop index %s' % (target,))
    else:
        coll.drop_index(target)
    return {'nIndexesWas': len(names), 'ok': 1.0}

# ---------------------------------------------------------------- dispatch
COMMANDS = {
    'hello': cmd_hello, 'isMaster': cmd_hello, 'ismaster': cmd_hello, 'ping': cmd_ok,
    'buildInfo': cmd_buildinfo, 'buildinfo': cmd_buildinfo, 'endSessions': cmd_ok,
    'getMore': cmd_getmore, 'killCursors': cmd_killcursors, 'listDatabases': cmd_listdatabases,
    'insert': cmd_insert, 'update': cmd_update, 'delete': cmd_delete,
    'findAndModify': cmd_findandmodify, 'findandmodify': cmd_findandmodify,
    'find': cmd_find, 'aggregate': cmd_aggregate, 'count': cmd_count, 'distinct': cmd_distinct,
    'create': cmd_create, 'drop': cmd_drop, 'dropDatabase': cmd_dropdatabase,
    'listCollections': cmd_listcollections, 'createIndexes': cmd_createindexes,
    'listIndexes': cmd_listindexes, 'dropIndexes': cmd_dropindexes}

def run_command(db, body, conn_id):
    """Answer one command document; lsid, $clusterTime, writeConcern and the like are ignored."""
    name = next(iter(body), None)
    handler = COMMANDS.get(name)
    if handler is None:
        return error_reply(59, "no such command: '%s'" % name)
    statements = [body] + list(body.get('updates') or []) + list(body.get('deletes') or [])
    if any((s.get('collation') or {}).get('locale', 'simple') != 'simple' for s in statements):
        return error_reply(238, 'collations are not supported by the MongoDB stand-in')
    try:
        with LOCK:
            return cmd_hello(db, body, conn_id) if handler is cmd_hello else handler(db, body)
    except mongomock.OperationFailure as exc:
        return error_reply(error_code(exc), str(exc))
    except Exception as exc:  # pylint: disable=broad-except
        if not isinstance(exc, NotImplementedError):
            traceback.print_exc(file=sys.stderr)
        return error_reply(error_code(exc), '%s: %s' % (type(exc).__name__, exc))

# ---------------------------------------------------------------- wire protocol
OP_REPLY, OP_QUERY, OP_MSG = 1, 2004, 2013

def read_cstring(data, pos):
    end = data.index(b'\x00', pos)
    return data[pos:end].decode('utf-8'), end + 1

def parse_op_msg(payload):
    """flagBits, then sections: kind 0 is the body, kind 1 a document sequence (int32 size,
    cstring identifier, documents) that joins the body under its identifier."""
    flags = struct.unpack_from('<I', payload)[0]
    end = len(payload) - (4 if flags & 1 else 0)         # checksumPresent: skip the CRC
    pos, body, sequences = 4, {}, {}
    while pos < end:
        kind, size = payload[pos], struct.unpack_from('<i', payload, pos + 1)[0]
        pos += 1
        if kind == 0:
            body = bson.decode(payload[pos:pos + size], CODEC)
        elif kind == 1:
            ident, start = read_cstring(payload, pos + 4)
            sequences.setdefault(ident, []).extend(
                bson.decode_all(payload[start:pos + size], CODEC))
        else:
            raise ValueError('unknown OP_MSG section kind %d' % kind)
        pos += size
    body.update(sequences)
    return flags, body

def parse_op_query(payload):
    """flags, fullCollectionName, numberToSkip, numberToReturn, query (the handshake only)."""
    collection, pos = read_cstring(payload, 4)
    query = bson.decode(payload[pos + 8:pos + 8 + struct.unpack_from('<i', payload, pos + 8)[0]],
                        CODEC)
    return collection.split('.', 1)[0], query.get('$query', query)

class Handler(socketserver.StreamRequestHandler):
    disable_nagle_algorithm = True

    def send(self, response_to, opcode, payload):
        header = struct.pack('<iiii', 16 + len(payload), next(_request_ids), response_to, opcode)
        self.wfile.write(header + payload)

    def handle(self):
        conn_id = next(_connection_ids)
        while True:
            header = self.rfile.read(16)
            if len(header) < 16:
                return
            length, request_id, _, opcode = struct.unpack('<iiii', header)
            payload = self.rfile.read(length - 16)
            if len(payload) < length - 16:
                return
            if opcode == OP_MSG:
                flags, body = parse_op_msg(payload)
                db = body.pop('$db', 'admin')
                reply = run_command(db, body, conn_id)
                if DEBUG:
                    sys.stderr.write('%s %r\n  -> %r\n' % (db, body, reply))
                if not flags & 2:                  # moreToCome: the client wants no answer
                    self.send(request_id, OP_MSG,
                              struct.pack('<IB', 0, 0) + bson.encode(reply, codec_options=CODEC))
            elif opcode == OP_QUERY:
                db, query = parse_op_query(payload)
                reply = bson.encode(run_command(db, query, conn_id), codec_options=CODEC)
                # OP_REPLY: responseFlags, cursorID, startingFrom, numberReturned, the document
                self.send(request_id, OP_REPLY, struct.pack('<iqii', 0, 0, 0, 1) + reply)
            else:
                sys.stderr.write('mongod stand-in: unsupported opcode %d\n' % opcode)
                return

class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def handle_error(self, request, client_address):
        if not isinstance(sys.exc_info()[1], ConnectionError):    # clients may just hang up
            socketserver.ThreadingTCPServer.handle_error(self, request, client_address)

def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 27017
    server = Server(('127.0.0.1', port), Handler)
    print('listening on 127.0.0.1:%d' % port, flush=True)
    server.serve_forever()

if __name__ == '__main__':
    main()
