/* Stand-in that replaces the native SQLite.Interop.dll of System.Data.SQLite 1.0.115.5 (which ships for
 * linux-x64 only), built over Debian's libsqlite3 (-lsqlite3) so it runs under Mono on x86-64 and arm64.
 * It implements the *_interop entry points the managed code calls; everything else is mapped straight to
 * libsqlite3 by the System.Data.SQLite.dll.config that make_dllmap.sh writes. Entry points that need
 * SQLite internals (cursors, index details, collation sequences of a context) return an error code.
 * sqlite3_open_interop also registers the SQL functions the EF6 provider emits: last_rows_affected(),
 * charindex(needle, haystack[, start]), reverse, leftstr, rightstr (counting UTF-8 characters). */
#include <sqlite3.h>
#include <string.h>

#define API __attribute__((visibility("default")))

static int u16len(const void *p) { const unsigned short *s = p; int n = 0; if (!s) return 0; while (s[n]) n++; return n * 2; }
static const char *slen(const char *p, int *len) { *len = p ? (int)strlen(p) : 0; return p; }
static const void *wlen(const void *p, int *len) { *len = u16len(p); return p; }

/* ---- UTF-8 helpers for the extension functions ---- */
static int u8next(const unsigned char *z, int i) { i++; while ((z[i] & 0xC0) == 0x80) i++; return i; }
static int u8chars(const unsigned char *z) { int n = 0; for (; *z; z++) if ((*z & 0xC0) != 0x80) n++; return n; }
static int u8skip(const unsigned char *z, int n) { int i = 0; while (n-- > 0 && z[i]) i = u8next(z, i); return i; }

static void fn_last_rows_affected(sqlite3_context *c, int argc, sqlite3_value **v)
{ (void)argc; (void)v; sqlite3_result_int(c, sqlite3_changes(sqlite3_context_db_handle(c))); }

static void fn_charindex(sqlite3_context *c, int argc, sqlite3_value **v)
{
    const unsigned char *n, *h; int start = 0, pos, i, ln;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL || sqlite3_value_type(v[1]) == SQLITE_NULL) { sqlite3_result_null(c); return; }
    n = sqlite3_value_text(v[0]); h = sqlite3_value_text(v[1]);
    if (!n || !h) { sqlite3_result_null(c); return; }
    if (argc == 3) { start = sqlite3_value_int(v[2]) - 1; if (start < 0) start = 0; }
    ln = (int)strlen((const char *)n);
    for (i = u8skip(h, start), pos = start; ; i = u8next(h, i), pos++) {
        if (strncmp((const char *)h + i, (const char *)n, ln) == 0) { sqlite3_result_int(c, pos + 1); return; }
        if (!h[i]) break;
    }
    sqlite3_result_int(c, 0);
}

static void fn_reverse(sqlite3_context *c, int argc, sqlite3_value **v)
{
    const unsigned char *z; int len, i, j, k; char *r; (void)argc;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL) { sqlite3_result_null(c); return; }
    if (!(z = sqlite3_value_text(v[0]))) { sqlite3_result_null(c); return; }
    len = (int)strlen((const char *)z);
    if (!(r = sqlite3_malloc(len + 1))) { sqlite3_result_error_nomem(c); return; }
    for (i = 0; i < len; i = j) { j = u8next(z, i); for (k = i; k < j; k++) r[len - j + (k - i)] = z[k]; }
    r[len] = 0;
    sqlite3_result_text(c, r, len, sqlite3_free);
}

static void fn_leftright(sqlite3_context *c, int argc, sqlite3_value **v)
{
    const unsigned char *z; int n, len, from; (void)argc;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL || sqlite3_value_type(v[1]) == SQLITE_NULL) { sqlite3_result_null(c); return; }
    if (!(z = sqlite3_value_text(v[0]))) { sqlite3_result_null(c); return; }
    n = sqlite3_value_int(v[1]); if (n < 0) n = 0;
    len = (int)strlen((const char *)z);
    if (sqlite3_user_data(c)) { from = u8chars(z) - n; from = u8skip(z, from < 0 ? 0 : from); sqlite3_result_text(c, (const char *)z + from, len - from, SQLITE_TRANSIENT); }
    else sqlite3_result_text(c, (const char *)z, u8skip(z, n), SQLITE_TRANSIENT);
}

static void register_functions(sqlite3 *db)
{
    static int right = 1;
    int f = SQLITE_UTF8 | SQLITE_DETERMINISTIC;
    sqlite3_create_function(db, "last_rows_affected", 0, SQLITE_UTF8, 0, fn_last_rows_affected, 0, 0);
    sqlite3_create_function(db, "charindex", 2, f, 0, fn_charindex, 0, 0);
    sqlite3_create_function(db, "charindex", 3, f, 0, fn_charindex, 0, 0);
    sqlite3_create_function(db, "reverse", 1, f, 0, fn_reverse, 0, 0);
    sqlite3_create_function(db, "leftstr", 2, f, 0, fn_leftright, 0, 0);
    sqlite3_create_function(db, "rightstr", 2, f, &right, fn_leftright, 0, 0);
}

/* ---- version / compile options of the interop layer ---- */
API const char *interop_libversion(void) { return "1.0.115.5"; }
API const char *interop_sourceid(void) { return "sqlite_interop.c stand-in over libsqlite3"; }
API int interop_compileoption_used(const char *name) { (void)name; return 0; }
API const char *interop_compileoption_get(int n) { (void)n; return 0; }

/* ---- connections ---- */
API int sqlite3_open_interop(const char *file, const char *vfs, int flags, int extFuncs, sqlite3 **pdb)
{
    int rc = sqlite3_open_v2(file, pdb, flags, vfs);
    (void)extFuncs;
    if (rc == SQLITE_OK && *pdb) register_functions(*pdb);
    return rc;
}
API int sqlite3_open16_interop(const char *file, const char *vfs, int flags, int extFuncs, sqlite3 **pdb)
{
    int rc = sqlite3_open_interop(file, vfs, flags, extFuncs, pdb);
    if (rc == SQLITE_OK) rc = sqlite3_exec(*pdb, "PRAGMA encoding = 'UTF-16'", 0, 0, 0);
    return rc;
}
API int sqlite3_close_interop(sqlite3 *db) { return sqlite3_close_v2(db); }
API int sqlite3_changes_interop(sqlite3 *db) { return sqlite3_changes(db); }
API const char *sqlite3_errmsg_interop(sqlite3 *db, int *len) { return slen(sqlite3_errmsg(db), len); }

API int sqlite3_create_function_interop(sqlite3 *db, const char *name, int nArg, int enc, void *user,
    void (*func)(sqlite3_context *, int, sqlite3_value **), void (*step)(sqlite3_context *, int, sqlite3_value **),
    void (*final)(sqlite3_context *), int needCollSeq)
{
    (void)needCollSeq;
    if (enc == SQLITE_UTF16) enc = SQLITE_UTF16LE;
    return sqlite3_create_function(db, name, nArg, enc, user, func, step, final);
}

/* ---- statements ---- */
API int sqlite3_prepare_interop(sqlite3 *db, const char *sql, int nbytes, sqlite3_stmt **pstmt, const char **ptail, int *plen)
{
    int rc = sqlite3_prepare_v2(db, sql, nbytes, pstmt, ptail);
    *plen = *ptail ? (int)strlen(*ptail) : 0;
    return rc;
}
API int sqlite3_finalize_interop(sqlite3_stmt *s) { return sqlite3_finalize(s); }
API int sqlite3_reset_interop(sqlite3_stmt *s) { return sqlite3_reset(s); }
API const char *sqlite3_bind_parameter_name_interop(sqlite3_stmt *s, int i, int *len) { return slen(sqlite3_bind_parameter_name(s, i), len); }
API const char *sqlite3_column_name_interop(sqlite3_stmt *s, int i, int *len) { return slen(sqlite3_column_name(s, i), len); }
API const void *sqlite3_column_name16_interop(sqlite3_stmt *s, int i, int *len) { return wlen(sqlite3_column_name16(s, i), len); }
API const char *sqlite3_column_decltype_interop(sqlite3_stmt *s, int i, int *len) { return slen(sqlite3_column_decltype(s, i), len); }
API const void *sqlite3_column_decltype16_interop(sqlite3_stmt *s, int i, int *len) { return wlen(sqlite3_column_decltype16(s, i), len); }
API const char *sqlite3_column_database_name_interop(sqlite3_stmt *s, int i, int *len) { return slen(sqlite3_column_database_name(s, i), len); }
API const void *sqlite3_column_database_name16_interop(sqlite3_stmt *s, int i, int *len) { return wlen(sqlite3_column_database_name16(s, i), len); }
API const char *sqlite3_column_table_name_interop(sqlite3_stmt *s, int i, int *len) { return slen(sqlite3_column_table_name(s, i), len); }
API const void *sqlite3_column_table_name16_interop(sqlite3_stmt *s, int i, int *len) { return wlen(sqlite3_column_table_name16(s, i), len); }
API const char *sqlite3_column_origin_name_interop(sqlite3_stmt *s, int i, int *len) { return slen(sqlite3_column_origin_name(s, i), len); }
API const void *sqlite3_column_origin_name16_interop(sqlite3_stmt *s, int i, int *len) { return wlen(sqlite3_column_origin_name16(s, i), len); }
API const unsigned char *sqlite3_column_text_interop(sqlite3_stmt *s, int i, int *len)
{ const unsigned char *p = sqlite3_column_text(s, i); *len = sqlite3_column_bytes(s, i); return p; }
API const void *sqlite3_column_text16_interop(sqlite3_stmt *s, int i, int *len)
{ const void *p = sqlite3_column_text16(s, i); *len = sqlite3_column_bytes16(s, i); return p; }
API const unsigned char *sqlite3_value_text_interop(sqlite3_value *v, int *len)
{ const unsigned char *p = sqlite3_value_text(v); *len = sqlite3_value_bytes(v); return p; }
API const void *sqlite3_value_text16_interop(sqlite3_value *v, int *len)
{ const void *p = sqlite3_value_text16(v); *len = sqlite3_value_bytes16(v); return p; }

/* ---- metadata ---- */
API int sqlite3_table_column_metadata_interop(sqlite3 *db, const char *dbName, const char *tbl, const char *col,
    const char **type, const char **coll, int *notNull, int *pk, int *autoInc, int *typeLen, int *collLen)
{
    int rc = sqlite3_table_column_metadata(db, dbName, tbl, col, type, coll, notNull, pk, autoInc);
    slen(rc == SQLITE_OK ? *type : 0, typeLen); slen(rc == SQLITE_OK ? *coll : 0, collLen);
    return rc;
}

/* ---- other cleanup wrappers ---- */
API int sqlite3_backup_finish_interop(sqlite3_backup *b) { return sqlite3_backup_finish(b); }
API int sqlite3_blob_close_interop(sqlite3_blob *b) { return sqlite3_blob_close(b); }
API int sqlite3_malloc_size_interop(void *p) { return (int)sqlite3_msize(p); }

/* ---- need SQLite internals: not available through the public API ---- */
API int sqlite3_index_column_info_interop(sqlite3 *db, const char *catalog, const char *index, const char *column,
    int *sortOrder, int *onError, const char **coll, int *collLen)
{ (void)db; (void)catalog; (void)index; (void)column; *sortOrder = *onError = *collLen = 0; *coll = 0; return SQLITE_ERROR; }
API int sqlite3_table_cursor_interop(sqlite3_stmt *s, int db, int root) { (void)s; (void)db; (void)root; return -1; }
API int sqlite3_cursor_rowid_interop(sqlite3_stmt *s, int cursor, sqlite3_int64 *rowid) { (void)s; (void)cursor; *rowid = 0; return SQLITE_ERROR; }
API const char *sqlite3_context_collseq_interop(sqlite3_context *c, int *type, int *enc, int *len)
{ (void)c; *type = *enc = *len = 0; return 0; }
API int sqlite3_context_collcompare_interop(sqlite3_context *c, const void *p1, int l1, const void *p2, int l2)
{ (void)c; (void)p1; (void)l1; (void)p2; (void)l2; return 0; }
