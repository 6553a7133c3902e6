/* Stand-in for the vendor's beats.dll (device manager, HID channel, DFU, logging hook) holding the ONE
 * table of simulated devices that every stand-in library (libBtp, libBixHidWin, libuser32, libkernel32,
 * libsetupapi link to this libbeats.so) shares.
 *
 * Devices file: path in env TELRIZO_DEVICES (default stubs/devices.txt from the current directory), read
 * every second. One device per line, fields key=value separated by ';', '#' starts a comment line:
 *   vid=290B; pid=2000; serial=PL12345678; name=My Pill; colour=3; fwid=4200; fw=3.1.0; btp=1.0.2;
 *   battery=80; charging=0[; mac=02:11:22:33:44:55][; silent=03EA][; session=1]
 * vid/pid hex, colour/fwid/battery decimal, fw/btp a.b.c; silent: a BTP command (hex) the device leaves
 * unanswered; session: the active update session a BCD device reports (1 IAP, 2 SPP: an update over
 * another transport), 3 while it takes a transfer over USB. A new line plugs a device in (arrival
 * callback), a removed line unplugs it (removal callback); battery and charging of a plugged device
 * follow the file, the other fields are read at plug-in; a name set by the program and flashed firmware
 * are kept by the device (in memory) and win over the file when it is plugged in again.
 *
 * Firmware files: the device looks for one ASCII line "TELRIZO-FW KIND=APP FWID=<id> VERSION=<a.b.c>"
 * (or "TELRIZO-FW KIND=LOADER") anywhere in the file; after the flash it resets (removal + arrival)
 * with that firmware id and version, a loader brings it back in DFU mode (pid | 6), a device in DFU
 * mode (0x201, pid | 6) comes back with its HID pid. No marker: ErrorPreparing, the device stays. */
#define _GNU_SOURCE
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "sim.h"

#define DEV_CHUNK 20

typedef void (*conn_cb_t)(void *mgr, void *dev, int event, void *cb_ctx);
typedef void (*dfu_cb_t)(void *dev, int event, float percent, void *ctx);
typedef void (*log_cb_t)(const char *msg);

typedef struct mgr {
    struct mgr *next;
    unsigned vid;
    conn_cb_t cb;
    void *cb_ctx;
    int active, terminated;
    void **list;
} mgr;

typedef struct {
    mgr *m;
    sim_dev *d;
    int event;
    unsigned ticket, delay_ms;
} ev_arg;

pthread_mutex_t sim_lock = PTHREAD_MUTEX_INITIALIZER;
sim_dev *sim_devs;
static pthread_cond_t ev_cond = PTHREAD_COND_INITIALIZER;
static mgr *mgrs;
static unsigned next_id = 1;
static log_cb_t log_cb;
static pthread_once_t scanner_once = PTHREAD_ONCE_INIT;
static struct {
    char serial[64], name[256];
    unsigned fwid, fw[3];
} kept[64];
static int kept_count;

void sim_log(const char *fmt, ...)
{
    char msg[512];
    va_list ap;
    log_cb_t cb = log_cb;
    if (!cb)
        return;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    cb(msg);
}

static void sleep_ms(unsigned ms)
{
    usleep(ms * 1000);
}

sim_dev *sim_find(void *handle)
{
    sim_dev *d;
    for (d = sim_devs; d && d != handle; d = d->next)
        ;
    return d;
}

void sim_remember(sim_dev *d)
{
    int i;
    for (i = 0; i < kept_count && strcmp(kept[i].serial, d->serial); i++)
        ;
    if (i == 64)
        return;
    kept_count += i == kept_count;
    strcpy(kept[i].serial, d->serial);
    strcpy(kept[i].name, d->name);
    kept[i].fwid = d->fwid;
    memcpy(kept[i].fw, d->fw, sizeof d->fw);
}

static void recall(sim_dev *d)
{
    int i;
    for (i = 0; i < kept_count; i++)
        if (!strcmp(kept[i].serial, d->serial)) {
            strcpy(d->name, kept[i].name);
            d->fwid = kept[i].fwid;
            memcpy(d->fw, kept[i].fw, sizeof d->fw);
        }
}

/* ---- hot-plug events: one thread per event, events of one device in order ---- */

static void *ev_thread(void *p)
{
    ev_arg *a = p;
    if (a->delay_ms)
        sleep_ms(a->delay_ms);
    pthread_mutex_lock(&sim_lock);
    while (a->d->ev_done != a->ticket)
        pthread_cond_wait(&ev_cond, &sim_lock);
    int active = a->m->active;
    pthread_mutex_unlock(&sim_lock);
    if (active) {
        sim_log("sim device %s (pid %04X, handle %p) %s", a->d->serial, a->d->pid, (void *)a->d, a->event ? "removed" : "arrived");
        a->m->cb(a->m, a->d, a->event, a->m->cb_ctx);
    }
    pthread_mutex_lock(&sim_lock);
    a->d->ev_done++;
    pthread_cond_broadcast(&ev_cond);
    pthread_mutex_unlock(&sim_lock);
    free(a);
    return NULL;
}

static void post_event(mgr *m, sim_dev *d, int event, unsigned delay_ms)
{
    pthread_t t;
    ev_arg *a = malloc(sizeof *a);
    a->m = m;
    a->d = d;
    a->event = event;
    a->delay_ms = delay_ms;
    a->ticket = d->ev_next++;
    pthread_create(&t, NULL, ev_thread, a);
    pthread_detach(t);
}

static void post_all(sim_dev *d, int event, unsigned delay_ms)
{
    mgr *m;
    for (m = mgrs; m; m = m->next)
        if (m->active && m->vid == d->vid)
            post_event(m, d, event, delay_ms);
}

static void wait_events(sim_dev *d, unsigned ms)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    pthread_mutex_lock(&sim_lock);
    while (d->ev_done != d->ev_next)
        if (pthread_cond_timedwait(&ev_cond, &sim_lock, &until))
            break;
    pthread_mutex_unlock(&sim_lock);
}

/* ---- the device: its own thread answers what the host sends ---- */

static void *dev_thread(void *p);

int sim_enqueue(sim_dev *d, report *r)
{
    if (!d->present)
        return -1;
    if (d->q_tail)
        d->q_tail->next = r;
    else
        d->q_head = r;
    d->q_tail = r;
    if (!d->worker) {
        pthread_t t;
        d->worker = 1;
        pthread_create(&t, NULL, dev_thread, d);
        pthread_detach(t);
    }
    return 0;
}

static void dev_reply(sim_dev *d, uint16_t cmd, uint8_t status, const void *data, uint32_t len)
{
    uint8_t frame[BTP_HDR + BTP_MAX_DATA];
    uint32_t total = btp_frame(frame, cmd, status, data, len), off;
    for (off = 0; off < total; off += DEV_CHUNK) {
        uint8_t rep[64] = {0};
        uint32_t n = total - off < DEV_CHUNK ? total - off : DEV_CHUNK;
        rep[0] = 1;
        rep[2] = (uint8_t)n;
        memcpy(rep + 3, frame + off, n);
        pthread_mutex_lock(&sim_lock);
        hid_cb_t cb = d->present ? d->hid_cb : NULL;
        void *ctx = d->hid_ctx;
        pthread_mutex_unlock(&sim_lock);
        if (!cb)
            return;
        cb(d, rep, sizeof rep, ctx);
        sleep_ms(2);
    }
    /* replies are handed on by the host's thread pool: keep them apart so they stay in order */
    sleep_ms(30);
}

static void handle_btp(sim_dev *d, uint16_t cmd, const uint8_t *data, uint32_t len)
{
    sim_dev s;
    uint8_t b[16] = {0};
    pthread_mutex_lock(&sim_lock);
    s = *d;
    pthread_mutex_unlock(&sim_lock);
    if (s.silent && cmd == s.silent)
        return;
    switch (cmd) {
    case 0x08: /* START_HANDSHAKE: colour, serial, firmware id, BTP version, end of handshake */
        b[0] = (uint8_t)s.colour;
        dev_reply(d, 0x96, 0, b, 1);
        dev_reply(d, 0x86, 0, s.serial, strlen(s.serial));
        b[0] = s.fwid & 0xff, b[1] = (s.fwid >> 8) & 0xff, b[2] = (s.fwid >> 16) & 0xff, b[3] = s.fwid >> 24;
        dev_reply(d, 0x01a2, 0, b, 4);
        memset(b, 0, sizeof b);
        b[15] = (uint8_t)s.btp[0], b[14] = (uint8_t)s.btp[1], b[12] = s.btp[2] & 0xff, b[13] = (s.btp[2] >> 16) & 0xff;
        dev_reply(d, 0x0382, 0, b, 16);
        dev_reply(d, 0x20, 0, NULL, 0);
        break;
    case 0x42: /* GET_DEV_NAME */
        dev_reply(d, cmd, 0, s.name, strlen(s.name));
        break;
    case 0x4a: { /* SET_DEV_NAME: UTF-8 with a trailing NUL */
        uint32_t n = (uint32_t)strnlen((const char *)data, len);
        int ok = n > 0 && n <= SIM_NAME_MAX;
        if (ok) {
            pthread_mutex_lock(&sim_lock);
            memcpy(d->name, data, n);
            d->name[n] = 0;
            sim_remember(d);
            pthread_mutex_unlock(&sim_lock);
            sim_log("sim device %s: name set to '%s'", s.serial, d->name);
        }
        dev_reply(d, cmd, ok ? 0 : 1, NULL, 0);
        break;
    }
    case 0x16: /* GET_BATTERY: bit 7 charging */
        b[0] = (uint8_t)((s.battery & 0x7f) | (s.charging ? 0x80 : 0));
        dev_reply(d, cmd, 0, b, 1);
        break;
    case 0xa2: { /* GET_FW_VERSION: 3 x uint16 LE */
        int i;
        for (i = 0; i < 3; i++)
            b[2 * i] = s.fw[i] & 0xff, b[2 * i + 1] = (s.fw[i] >> 8) & 0xff;
        dev_reply(d, cmd, 0, b, 6);
        break;
    }
    case 0x56: /* GET_BT_MAC */
        dev_reply(d, cmd, 0, s.mac, 6);
        break;
    case 0x0336: /* MSP_UPGRADABLE: 0 = yes (Studio Wireless carries the MSP430) */
        b[0] = (s.pid & 0xfff0) == 0x200 ? 0 : 1;
        dev_reply(d, cmd, 0, b, 1);
        break;
    case 0x019a: /* SET_FW_UPGRADE: answer, then reboot into DFU mode */
        dev_reply(d, cmd, 0, NULL, 0);
        sleep_ms(2000);
        sim_reset(d, s.pid == 0x200 ? 0x201 : s.pid | 6, 0, 0, NULL, 0);
        break;
    case 0x03ea: /* SET_PREP_DFU_START */
        pthread_mutex_lock(&sim_lock);
        d->prep_dfu = 1;
        pthread_mutex_unlock(&sim_lock);
        dev_reply(d, cmd, 0, b, 1);
        break;
    case 0x03d2: /* GET_PREP_DFU_STATE: 0 = ready */
        b[0] = s.prep_dfu ? 0 : 1;
        dev_reply(d, cmd, 0, b, 1);
        break;
    case 0x30: /* START_END_SESSION */
        dev_reply(d, cmd, 0, NULL, 0);
        break;
    default:
        dev_reply(d, cmd, 0xff, NULL, 0);
        break;
    }
}

static void handle_report(sim_dev *d, report *r)
{
    /* output report: byte 0 report id, byte 1 chunk length, chunk from byte 2 */
    if (r->len < 2 || r->data[1] > r->len - 2)
        return;
    if (btp_rx_feed(&d->rx, r->data + 2, r->data[1]) == 1)
        handle_btp(d, BTP_RX_CMD(&d->rx), BTP_RX_DATA(&d->rx), BTP_RX_LEN(&d->rx));
}

/* Threads that called into the host end when idle (a runtime may wait for them at exit). */
static void *dev_thread(void *p)
{
    sim_dev *d = p;
    report *r;
    pthread_mutex_lock(&sim_lock);
    while ((r = d->q_head)) {
        d->q_head = r->next;
        if (!d->q_head)
            d->q_tail = NULL;
        pthread_mutex_unlock(&sim_lock);
        if (r->bcd) {
            sim_bcd_command(d, r);
        } else {
            handle_report(d, r);
            free(r);
        }
        pthread_mutex_lock(&sim_lock);
    }
    d->worker = 0;
    pthread_mutex_unlock(&sim_lock);
    return NULL;
}

/* sim_lock held */
static void plug_in(sim_dev *d)
{
    sim_dev **tail = &sim_devs;
    while (*tail)
        tail = &(*tail)->next;
    d->id = next_id++;
    d->next = NULL;
    *tail = d;
    d->present = 1;
}

/* The device reboots: removal, then (1 s later) arrival of a new instance with pid and firmware. */
void sim_reset(sim_dev *d, unsigned pid, int new_fw, unsigned fwid, const unsigned *fw, int wait_arrival)
{
    sim_dev *n = calloc(1, sizeof *n);
    pthread_mutex_lock(&sim_lock);
    n->vid = d->vid, n->pid = pid, n->colour = d->colour, n->battery = d->battery, n->charging = d->charging;
    n->fwid = new_fw ? fwid : d->fwid;
    memcpy(n->fw, new_fw ? fw : d->fw, sizeof n->fw);
    memcpy(n->btp, d->btp, sizeof n->btp);
    memcpy(n->mac, d->mac, sizeof n->mac);
    strcpy(n->serial, d->serial);
    strcpy(n->name, d->name);
    sim_remember(n);
    d->rebooting = d->present; /* a device unplugged before its reset does not come back */
    d->present = 0;
    post_all(d, 1, 0);
    pthread_mutex_unlock(&sim_lock);
    wait_events(d, 5000);
    sleep_ms(1000);
    pthread_mutex_lock(&sim_lock);
    if (d->rebooting) {
        d->rebooting = 0;
        plug_in(n);
        post_all(n, 0, 0);
    }
    pthread_mutex_unlock(&sim_lock);
    if (wait_arrival)
        wait_events(n, 5000);
}

/* ---- devices file ---- */

static char *read_text(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    size_t cap = 4096, len = 0, n;
    char *buf = malloc(cap + 1);
    while ((n = fread(buf + len, 1, cap - len, f)) > 0) {
        len += n;
        if (len == cap)
            buf = realloc(buf, (cap *= 2) + 1);
    }
    fclose(f);
    buf[len] = 0;
    if (size)
        *size = len;
    return buf;
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r'))
        *--e = 0;
    return s;
}

static int parse_line(char *line, sim_dev *s)
{
    char *save, *field;
    unsigned h = 2166136261u, m[6];
    int i, has_mac = 0;
    memset(s, 0, sizeof *s);
    line = trim(line);
    if (!*line || *line == '#')
        return 0;
    for (field = strtok_r(line, ";", &save); field; field = strtok_r(NULL, ";", &save)) {
        char *eq = strchr(field, '=');
        if (!eq)
            continue;
        *eq = 0;
        char *k = trim(field), *v = trim(eq + 1);
        if (!strcmp(k, "vid"))
            s->vid = (unsigned)strtoul(v, NULL, 16);
        else if (!strcmp(k, "pid"))
            s->pid = (unsigned)strtoul(v, NULL, 16);
        else if (!strcmp(k, "serial"))
            snprintf(s->serial, sizeof s->serial, "%s", v);
        else if (!strcmp(k, "name"))
            snprintf(s->name, sizeof s->name, "%s", v);
        else if (!strcmp(k, "colour"))
            s->colour = (unsigned)strtoul(v, NULL, 10);
        else if (!strcmp(k, "fwid"))
            s->fwid = (unsigned)strtoul(v, NULL, 10);
        else if (!strcmp(k, "fw"))
            sscanf(v, "%u.%u.%u", &s->fw[0], &s->fw[1], &s->fw[2]);
        else if (!strcmp(k, "btp"))
            sscanf(v, "%u.%u.%u", &s->btp[0], &s->btp[1], &s->btp[2]);
        else if (!strcmp(k, "battery"))
            s->battery = (unsigned)strtoul(v, NULL, 10);
        else if (!strcmp(k, "charging"))
            s->charging = strtoul(v, NULL, 10) != 0;
        else if (!strcmp(k, "silent"))
            s->silent = (unsigned)strtoul(v, NULL, 16);
        else if (!strcmp(k, "session"))
            s->session = (unsigned)strtoul(v, NULL, 10);
        else if (!strcmp(k, "mac"))
            has_mac = sscanf(v, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) == 6;
    }
    if (!s->serial[0])
        return 0;
    for (i = 0; s->serial[i]; i++)
        h = (h ^ (uint8_t)s->serial[i]) * 16777619u;
    for (i = 0; i < 6; i++)
        s->mac[i] = has_mac ? (uint8_t)m[i] : i == 0 ? 0x02 : (uint8_t)(h >> (8 * (i % 4)) ^ i);
    return 1;
}

static void scan_file(void)
{
    const char *path = getenv("TELRIZO_DEVICES");
    char *text, *again, *line, *save;
    sim_dev specs[64], *d;
    int count = 0, i;
    unsigned delay = 0;
    if (!path || !*path)
        path = "stubs/devices.txt";
    text = read_text(path, NULL);
    if (!text)
        return;
    /* a file caught half-written is skipped this round */
    sleep_ms(100);
    again = read_text(path, NULL);
    if (!again || strcmp(text, again)) {
        free(text);
        free(again);
        return;
    }
    free(again);
    for (line = strtok_r(text, "\n", &save); line && count < 64; line = strtok_r(NULL, "\n", &save))
        if (parse_line(line, &specs[count]))
            count++;
    free(text);

    pthread_mutex_lock(&sim_lock);
    for (d = sim_devs; d; d = d->next) {
        if (!d->present && !d->rebooting)
            continue;
        for (i = 0; i < count && strcmp(specs[i].serial, d->serial); i++)
            ;
        if (i == count) {
            d->present = d->rebooting = 0;
            post_all(d, 1, 0);
        }
    }
    for (i = 0; i < count; i++) {
        for (d = sim_devs; d && !((d->present || d->rebooting) && !strcmp(d->serial, specs[i].serial)); d = d->next)
            ;
        if (d) {
            if (d->present)
                d->battery = specs[i].battery, d->charging = specs[i].charging;
            continue;
        }
        d = malloc(sizeof *d);
        *d = specs[i];
        recall(d);
        plug_in(d);
        post_all(d, 0, delay);
        delay += 100;
    }
    pthread_mutex_unlock(&sim_lock);
}

static void *scanner_thread(void *p)
{
    for (;;) {
        sleep_ms(1000);
        scan_file();
    }
    return NULL;
}

static void start_scanner(void)
{
    pthread_t t;
    scan_file();
    pthread_create(&t, NULL, scanner_thread, NULL);
    pthread_detach(t);
}

/* ---- exports ---- */

EXPORT int bc_set_logging_func(log_cb_t cb)
{
    log_cb = cb;
    return 0;
}

EXPORT int bc_device_mgr_init(void **ctx, unsigned vendor_id, conn_cb_t cb, void *cb_ctx)
{
    sim_dev *d;
    unsigned delay = 0;
    pthread_once(&scanner_once, start_scanner);
    mgr *m = calloc(1, sizeof *m);
    m->vid = vendor_id;
    m->cb = cb;
    m->cb_ctx = cb_ctx;
    m->active = cb != NULL;
    pthread_mutex_lock(&sim_lock);
    m->next = mgrs;
    mgrs = m;
    for (d = sim_devs; d; d = d->next)
        if (d->present && d->vid == vendor_id && m->active) {
            post_event(m, d, 0, delay);
            delay += 100;
        }
    pthread_mutex_unlock(&sim_lock);
    *ctx = m;
    return 0;
}

EXPORT void bc_device_mgr_terminate(void *ctx)
{
    mgr *m;
    pthread_mutex_lock(&sim_lock);
    for (m = mgrs; m; m = m->next)
        if (m == ctx)
            m->active = 0, m->terminated = 1;
    pthread_mutex_unlock(&sim_lock);
}

EXPORT int bc_device_mgr_get_device_list(void *ctx, void ***devices, unsigned *num_devices)
{
    mgr *m;
    sim_dev *d;
    unsigned n = 0;
    pthread_mutex_lock(&sim_lock);
    for (m = mgrs; m && m != ctx; m = m->next)
        ;
    if (!m || m->terminated) {
        pthread_mutex_unlock(&sim_lock);
        return -1;
    }
    for (d = sim_devs; d; d = d->next)
        n += d->present && d->vid == m->vid;
    m->list = realloc(m->list, (n + 1) * sizeof(void *));
    n = 0;
    for (d = sim_devs; d; d = d->next)
        if (d->present && d->vid == m->vid)
            m->list[n++] = d;
    *devices = m->list;
    *num_devices = n;
    pthread_mutex_unlock(&sim_lock);
    return 0;
}

/* desc: vendor id, product id, location id (uint32 each) */
EXPORT int bc_device_get_desc(void *handle, uint32_t *desc)
{
    int ret = -1;
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle);
    if (d && desc && (d->present || d->ev_done != d->ev_next)) {
        desc[0] = d->vid;
        desc[1] = d->pid;
        desc[2] = d->id;
        ret = 0;
    }
    pthread_mutex_unlock(&sim_lock);
    return ret;
}

EXPORT int bc_device_hid_open(void *handle, hid_cb_t cb, void *ctx)
{
    int ret = -1;
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle);
    if (d && d->present) {
        d->hid_cb = cb;
        d->hid_ctx = ctx;
        ret = 0;
    }
    pthread_mutex_unlock(&sim_lock);
    return ret;
}

EXPORT void bc_device_hid_close(void *handle)
{
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle);
    if (d)
        d->hid_cb = NULL;
    pthread_mutex_unlock(&sim_lock);
}

EXPORT int bc_device_hid_send_report(void *handle, const uint8_t *data, uint32_t length)
{
    int ret = -1;
    report *r = calloc(1, sizeof *r);
    r->len = length < sizeof r->data ? length : sizeof r->data;
    memcpy(r->data, data, r->len);
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle);
    if (d)
        ret = sim_enqueue(d, r);
    pthread_mutex_unlock(&sim_lock);
    if (ret)
        free(r);
    return ret;
}

/* ---- DFU ---- */

int sim_read_marker(const char *path, int *loader, unsigned *fwid, unsigned *fw)
{
    size_t len;
    char *buf = read_text(path, &len), *p, *end;
    int has_id = 0, has_ver = 0, found;
    if (!buf)
        return 0;
    p = memmem(buf, len, "TELRIZO-FW ", 11);
    found = p != NULL;
    *loader = 0;
    if (found) {
        for (end = p; end < buf + len && *end && *end != '\n' && *end != '\r'; end++)
            ;
        *end = 0;
        for (p = strtok(p + 11, " "); p; p = strtok(NULL, " ")) {
            if (!strcmp(p, "KIND=LOADER"))
                *loader = 1;
            else if (!strncmp(p, "FWID=", 5))
                *fwid = (unsigned)strtoul(p + 5, NULL, 10), has_id = 1;
            else if (!strncmp(p, "VERSION=", 8))
                has_ver = sscanf(p + 8, "%u.%u.%u", &fw[0], &fw[1], &fw[2]) == 3;
        }
    }
    free(buf);
    return found && (*loader || (has_id && has_ver));
}

typedef struct {
    sim_dev *d;
    char *file;
    dfu_cb_t cb;
    void *ctx;
} dfu_arg;

static int still_present(sim_dev *d)
{
    pthread_mutex_lock(&sim_lock);
    int p = d->present;
    pthread_mutex_unlock(&sim_lock);
    return p;
}

static void *dfu_thread(void *p)
{
    dfu_arg *a = p;
    sim_dev *d = a->d;
    int loader, pct;
    unsigned fwid = 0, fw[3] = {0};
    a->cb(d, 1 /* Preparing */, 0, a->ctx);
    sleep_ms(300);
    if (!sim_read_marker(a->file, &loader, &fwid, fw)) {
        sim_log("sim DFU: no firmware marker in %s", a->file);
        a->cb(d, -1 /* ErrorPreparing */, 0, a->ctx);
        goto done;
    }
    for (pct = 0; pct <= 100; pct += 10) {
        if (!still_present(d)) {
            a->cb(d, -2 /* ErrorDownloading */, (float)pct, a->ctx);
            goto done;
        }
        a->cb(d, 2 /* Downloading */, (float)pct, a->ctx);
        sleep_ms(150);
    }
    a->cb(d, 3 /* Finalizing */, 100, a->ctx);
    sleep_ms(300);
    sim_reset(d, loader ? (d->pid & 0xfff0) | 6 : d->pid & 0xfff0, !loader, fwid, fw, 1);
    a->cb(d, 4 /* Completed */, 100, a->ctx);
done:
    pthread_mutex_lock(&sim_lock);
    d->updating = 0;
    pthread_mutex_unlock(&sim_lock);
    free(a->file);
    free(a);
    return NULL;
}

EXPORT int bc_device_dfu_perform_update(void *handle, const char *firmware_file, dfu_cb_t cb, void *ctx)
{
    pthread_t t;
    int ok;
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle);
    ok = d && d->present && !d->updating && firmware_file && cb;
    if (ok)
        d->updating = 1;
    pthread_mutex_unlock(&sim_lock);
    if (!ok)
        return -1;
    dfu_arg *a = malloc(sizeof *a);
    a->d = d;
    a->file = strdup(firmware_file);
    a->cb = cb;
    a->ctx = ctx;
    pthread_create(&t, NULL, dfu_thread, a);
    pthread_detach(t);
    return 0;
}

/* Writes the device's current firmware (its marker line) to the file. */
EXPORT int bc_device_dfu_upload_firmware(void *handle, const char *firmware_file)
{
    FILE *f;
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle), s;
    int ok = d && d->present;
    if (ok)
        s = *d;
    pthread_mutex_unlock(&sim_lock);
    if (!ok || !firmware_file || !(f = fopen(firmware_file, "wb")))
        return -1;
    fprintf(f, "TELRIZO-FW KIND=APP FWID=%u VERSION=%u.%u.%u\n", s.fwid, s.fw[0], s.fw[1], s.fw[2]);
    fclose(f);
    return 0;
}
