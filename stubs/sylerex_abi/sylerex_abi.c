/*
 * STAND-IN for the native Core (sylerex_abi). The real Core is the trading engine in front of the
 * brokers' servers and can't be had here. This library only answers the mfx_core_* ABI that
 * Sylerex.Core.Bindings.NativeMethods declares, so the managed client can run end to end:
 *   Ping      -> Pong with the same nonce
 *   Shutdown  -> CoreStatusChanged SHUTTING_DOWN
 *   any other -> CommandFailed REASON_UNAVAILABLE ("no broker stands behind this stand-in")
 * Events are delivered from the stand-in's own thread, each with a rising sequence and the id that
 * mfx_core_send returned for its command. The few protobuf fields are written by hand.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void (*mfx_event_sink)(void *ctx, const uint8_t *bytes, size_t len);

typedef struct job {
    uint64_t id;
    int payload;          /* field number of the command's oneof case, 0 when unreadable */
    char *nonce;          /* Ping's nonce */
    size_t nonce_len;
    int cancelled;
    struct job *next;
} job;

typedef struct core {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    mfx_event_sink sink;
    void *ctx;
    job *head, *tail;
    uint64_t next_id, sequence;
    int stopping;
} core;

/* ---- protobuf reading and writing, just what is needed here ---- */

static int read_varint(const uint8_t *p, size_t len, size_t *at, uint64_t *out)
{
    uint64_t v = 0;
    for (int shift = 0; *at < len && shift < 64; shift += 7) {
        uint8_t b = p[(*at)++];
        v |= (uint64_t)(b & 0x7f) << shift;
        if (!(b & 0x80)) { *out = v; return 1; }
    }
    return 0;
}

/* Finds the first length-delimited field of a message; returns its number, 0 if none. */
static int first_message_field(const uint8_t *p, size_t len, const uint8_t **body, size_t *body_len)
{
    size_t at = 0;
    uint64_t key, n;
    while (at < len && read_varint(p, len, &at, &key)) {
        int wire = (int)(key & 7);
        if (wire == 2) {
            if (!read_varint(p, len, &at, &n) || n > len - at) return 0;
            *body = p + at; *body_len = (size_t)n;
            return (int)(key >> 3);
        }
        if (wire == 0) { if (!read_varint(p, len, &at, &n)) return 0; }
        else if (wire == 1) at += 8;
        else if (wire == 5) at += 4;
        else return 0;
    }
    return 0;
}

typedef struct { uint8_t *p; size_t len, cap; } buf;

static void put(buf *b, const void *data, size_t n)
{
    if (b->len + n > b->cap) {
        b->cap = (b->len + n) * 2 + 16;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->len, data, n);
    b->len += n;
}

static void put_varint(buf *b, uint64_t v)
{
    uint8_t encoded[10]; size_t n = 0;
    do { encoded[n++] = (uint8_t)((v & 0x7f) | (v > 0x7f ? 0x80 : 0)); v >>= 7; } while (v);
    put(b, encoded, n);
}

static void put_bytes_field(buf *b, int field, const void *data, size_t n)
{
    put_varint(b, ((uint64_t)field << 3) | 2);
    put_varint(b, n);
    put(b, data, n);
}

static void put_varint_field(buf *b, int field, uint64_t v)
{
    put_varint(b, (uint64_t)field << 3);
    put_varint(b, v);
}

/* CoreCommand oneof numbers and CoreEvent oneof numbers of the schema. */
enum { CMD_PING = 1, CMD_SHUTDOWN = 4 };
enum { EV_PONG = 3, EV_COMMAND_FAILED = 4, EV_CORE_STATUS_CHANGED = 5 };
enum { REASON_CANCELLED = 3, REASON_UNAVAILABLE = 4, STATUS_SHUTTING_DOWN = 2 };

static void deliver(core *c, job *j)
{
    buf inner = {0}, ev = {0};
    int event_field;
    if (j->cancelled) {
        static const char detail[] = "cancelled before the stand-in Core ran it";
        put_varint_field(&inner, 1, REASON_CANCELLED);
        put_bytes_field(&inner, 2, detail, sizeof detail - 1);
        event_field = EV_COMMAND_FAILED;
    } else if (j->payload == CMD_PING) {
        if (j->nonce_len) put_bytes_field(&inner, 1, j->nonce, j->nonce_len);
        event_field = EV_PONG;
    } else if (j->payload == CMD_SHUTDOWN) {
        put_varint_field(&inner, 1, STATUS_SHUTTING_DOWN);
        event_field = EV_CORE_STATUS_CHANGED;
    } else {
        static const char detail[] = "no broker stands behind this stand-in Core";
        put_varint_field(&inner, 1, REASON_UNAVAILABLE);
        put_bytes_field(&inner, 2, detail, sizeof detail - 1);
        event_field = EV_COMMAND_FAILED;
    }
    put_varint_field(&ev, 1, ++c->sequence);
    put_varint_field(&ev, 2, j->id);
    put_bytes_field(&ev, event_field, inner.p ? inner.p : (uint8_t *)"", inner.len);
    if (c->sink) c->sink(c->ctx, ev.p, ev.len);
    free(inner.p);
    free(ev.p);
}

static void *run(void *arg)
{
    core *c = arg;
    pthread_mutex_lock(&c->lock);
    for (;;) {
        while (!c->head && !c->stopping) pthread_cond_wait(&c->wake, &c->lock);
        if (!c->head) break;
        job *j = c->head;
        c->head = j->next;
        if (!c->head) c->tail = NULL;
        pthread_mutex_unlock(&c->lock);
        deliver(c, j);
        free(j->nonce);
        free(j);
        pthread_mutex_lock(&c->lock);
    }
    pthread_mutex_unlock(&c->lock);
    return NULL;
}

void *mfx_core_create(const uint8_t *config, size_t len)
{
    (void)config; (void)len;
    core *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    pthread_mutex_init(&c->lock, NULL);
    pthread_cond_init(&c->wake, NULL);
    if (pthread_create(&c->thread, NULL, run, c) != 0) { free(c); return NULL; }
    return c;
}

void mfx_core_destroy(void *handle)
{
    core *c = handle;
    if (!c) return;
    pthread_mutex_lock(&c->lock);
    c->stopping = 1;
    c->sink = NULL;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
    pthread_join(c->thread, NULL);
    pthread_mutex_destroy(&c->lock);
    pthread_cond_destroy(&c->wake);
    free(c);
}

void mfx_core_set_event_sink(void *handle, mfx_event_sink sink, void *ctx)
{
    core *c = handle;
    pthread_mutex_lock(&c->lock);
    c->sink = sink;
    c->ctx = ctx;
    pthread_mutex_unlock(&c->lock);
}

uint64_t mfx_core_send(void *handle, const uint8_t *command, size_t len)
{
    core *c = handle;
    job *j = calloc(1, sizeof *j);
    if (!c || !j) { free(j); return 0; }
    const uint8_t *body = NULL; size_t body_len = 0;
    j->payload = first_message_field(command, len, &body, &body_len);
    if (j->payload == CMD_PING) {
        const uint8_t *nonce = NULL; size_t nonce_len = 0;
        if (first_message_field(body, body_len, &nonce, &nonce_len) == 1 && nonce_len) {
            j->nonce = malloc(nonce_len);
            memcpy(j->nonce, nonce, nonce_len);
            j->nonce_len = nonce_len;
        }
    }
    pthread_mutex_lock(&c->lock);
    if (c->stopping) { pthread_mutex_unlock(&c->lock); free(j->nonce); free(j); return 0; }
    j->id = ++c->next_id;
    if (c->tail) c->tail->next = j; else c->head = j;
    c->tail = j;
    uint64_t id = j->id;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
    return id;
}

void mfx_core_cancel(void *handle, uint64_t command_id)
{
    core *c = handle;
    pthread_mutex_lock(&c->lock);
    for (job *j = c->head; j; j = j->next)
        if (j->id == command_id) j->cancelled = 1;
    pthread_mutex_unlock(&c->lock);
}

const char *mfx_core_version(void)
{
    return "0.0.0-stand-in (no trading engine)";
}
