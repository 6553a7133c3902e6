/* Stand-in for libBtp.dll, the BTP engine: frames a command and its data (header: 0xB7, command LE16,
 * status, length LE16), hands the frame to ready_to_send in chunks of the size the caller asks for,
 * reassembles received chunks and calls client_action once per complete frame. A command goes out on
 * session 0 or on a session that btp_create_session made on that engine. */
#include <stdlib.h>
#include <string.h>
#include "sim.h"

typedef void (*ready_to_send_t)(uint8_t *chunks, int chunk_size, int last_chunk_size, uint64_t number_of_chunks, uint8_t session);
typedef void (*client_action_t)(uint16_t cmd, uint8_t is_ack, uint8_t error, const uint8_t *in, uint32_t in_len,
                                uint8_t *out, uint32_t out_len, void *thread_safety);

typedef struct engine {
    struct engine *next;
    ready_to_send_t ready;
    client_action_t action;
    void *thread_safety;
    int terminated;
    uint8_t sessions[256];         /* 1: made by btp_create_session */
    btp_rx rx;
    pthread_mutex_t m;
} engine;

static engine *engines;
static pthread_mutex_t engines_lock = PTHREAD_MUTEX_INITIALIZER;

uint32_t btp_frame(uint8_t *out, uint16_t cmd, uint8_t status, const uint8_t *data, uint32_t len)
{
    if (len > BTP_MAX_DATA)
        len = BTP_MAX_DATA;
    out[0] = BTP_MAGIC;
    out[1] = cmd & 0xff;
    out[2] = cmd >> 8;
    out[3] = status;
    out[4] = len & 0xff;
    out[5] = len >> 8;
    if (len)
        memcpy(out + BTP_HDR, data, len);
    return BTP_HDR + len;
}

/* 1: frame complete, 2: more chunks needed, 0: chunk rejected */
int btp_rx_feed(btp_rx *rx, const uint8_t *chunk, uint32_t len)
{
    if (rx->need == 0 || rx->got >= rx->need) {
        if (len < BTP_HDR || chunk[0] != BTP_MAGIC)
            return 0;
        uint32_t dlen = chunk[4] | (chunk[5] << 8);
        if (dlen > BTP_MAX_DATA)
            return 0;
        rx->need = BTP_HDR + dlen;
        rx->got = 0;
    }
    if (len > rx->need - rx->got)
        len = rx->need - rx->got;
    memcpy(rx->buf + rx->got, chunk, len);
    rx->got += len;
    return rx->got == rx->need ? 1 : 2;
}

static engine *find_engine(void *ctx)
{
    engine *e;
    pthread_mutex_lock(&engines_lock);
    for (e = engines; e && e != ctx; e = e->next)
        ;
    pthread_mutex_unlock(&engines_lock);
    return e && !e->terminated ? e : NULL;
}

EXPORT uint8_t btp_init_engine_ex(void **ctx, ready_to_send_t ready, client_action_t action, uint8_t is_server, void *thread_safety)
{
    engine *e = calloc(1, sizeof *e);
    if (!e || !ready || !action)
        return 0;
    e->ready = ready;
    e->action = action;
    e->thread_safety = thread_safety;
    pthread_mutex_init(&e->m, NULL);
    pthread_mutex_lock(&engines_lock);
    e->next = engines;
    engines = e;
    pthread_mutex_unlock(&engines_lock);
    *ctx = e;
    return 1;
}

EXPORT uint8_t btp_create_session(void *ctx, uint8_t session)
{
    engine *e = find_engine(ctx);
    if (!e)
        return 0;
    e->sessions[session] = 1;
    return 1;
}

EXPORT uint8_t btp_send_command(void *ctx, uint16_t cmd, const uint8_t *data, uint32_t len, uint32_t chunk_size, uint8_t session)
{
    engine *e = find_engine(ctx);
    if (!e || len > BTP_MAX_DATA || chunk_size == 0 || (session && !e->sessions[session]))
        return 0;
    uint8_t *frame = malloc(BTP_HDR + len);
    uint32_t total = btp_frame(frame, cmd, 0, data, data ? len : 0);
    uint64_t n = (total + chunk_size - 1) / chunk_size;
    int last = (int)(total - (n - 1) * chunk_size);
    e->ready(frame, (int)chunk_size, last, n, session);
    free(frame);
    return 1;
}

EXPORT uint8_t btp_recv_chunk(void *ctx, const uint8_t *chunk, uint32_t len, uint8_t session)
{
    engine *e = find_engine(ctx);
    if (!e)
        return 0;
    pthread_mutex_lock(&e->m);
    int r = btp_rx_feed(&e->rx, chunk, len);
    if (r == 1) {
        uint32_t dlen = BTP_RX_LEN(&e->rx);
        uint8_t status = BTP_RX_STATUS(&e->rx);
        e->action(BTP_RX_CMD(&e->rx), status == 0, status, dlen ? BTP_RX_DATA(&e->rx) : NULL, dlen, NULL, 0, e->thread_safety);
    }
    pthread_mutex_unlock(&e->m);
    return (uint8_t)r;
}

EXPORT uint8_t btp_terminate_engine(void *ctx)
{
    engine *e = find_engine(ctx);
    if (!e)
        return 0;
    e->terminated = 1;
    return 1;
}
