/* Stand-in for BixHidWin.dll, the BCD command channel to the non-BTP devices of the shared device table
 * (beats.c): the device last added answers commands from its own thread; firmware transfer reads the
 * marker line (see beats.c) from the files of the folder it is given, reports progress through the
 * notification callback and resets the device. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "sim.h"

enum { NOTIF_FW_UPDATE_PROGRESS, NOTIF_FW_UPDATE_NOTIFICATION, NOTIF_BCD_RESET };
typedef void (*notif_cb_t)(int notif, int value);
typedef void (*bhw_log_t)(const char *msg);
typedef void (*text_cb_t)(void *data, uint32_t len);

static sim_dev *current;
static notif_cb_t notif_cb;
static bhw_log_t bhw_log;
static text_cb_t text_cb;
static pthread_cond_t bcd_cond = PTHREAD_COND_INITIALIZER;
static int scanning, device_logging, timer_level;
static uint8_t bix_level, client_level;

static void notify(int notif, int value)
{
    notif_cb_t cb = notif_cb;
    if (cb)
        cb(notif, value);
}

static void log_msg(const char *msg)
{
    bhw_log_t cb = bhw_log;
    if (cb && device_logging)
        cb(msg);
}

/* runs on the device's thread */
void sim_bcd_command(sim_dev *d, report *r)
{
    uint32_t n;
    pthread_mutex_lock(&sim_lock);
    r->status = 0;
    r->resp_len = 0;
    switch (r->opcode) {
    case 0x0000: /* GET_PRODUCT_ID */
        r->resp[0] = d->pid & 0xff, r->resp[1] = d->pid >> 8, r->resp_len = 2;
        break;
    case 0x0002: /* GET_FIRMWARE_VERSION: major, minor, build LE16 */
        r->resp[0] = (uint8_t)d->fw[0], r->resp[1] = (uint8_t)d->fw[1];
        r->resp[2] = d->fw[2] & 0xff, r->resp[3] = (d->fw[2] >> 8) & 0xff, r->resp_len = 4;
        break;
    case 0x0004: /* SET_NOTIF_MASK */
        break;
    case 0x000A: /* GET_SERIAL_NUM */
        n = (uint32_t)strlen(d->serial);
        memcpy(r->resp, d->serial, n);
        r->resp_len = (uint8_t)n;
        break;
    case 0x000C: /* GET_HARDWARE_VERSION */
        r->resp[0] = 1, r->resp_len = 2;
        break;
    case 0x0018: /* GET_COLOR_ID */
        r->resp[0] = (uint8_t)d->colour, r->resp_len = 1;
        break;
    case 0x0104: /* GET_BT_STATE: non-zero = ready */
        r->resp[0] = 2, r->resp_len = 1;
        break;
    case 0x010A: /* SET_NAME: UTF-8 without terminator */
        if (r->len == 0 || r->len > SIM_NAME_MAX) {
            r->status = 1;
            break;
        }
        memcpy(d->name, r->data, r->len);
        d->name[r->len] = 0;
        sim_remember(d);
        break;
    case 0x010C: /* GET_NAME: with its NUL */
        n = (uint32_t)strlen(d->name) + 1;
        if (n > 250)
            n = 250;
        memcpy(r->resp, d->name, n);
        r->resp_len = (uint8_t)n;
        break;
    case 0x0140: /* LOOPBACK */
        memcpy(r->resp, r->data, r->len > 250 ? 250 : r->len);
        r->resp_len = (uint8_t)(r->len > 250 ? 250 : r->len);
        break;
    case 0x014A: /* GET_BATTERY: bit 7 charging */
        r->resp[0] = (uint8_t)((d->battery & 0x7f) | (d->charging ? 0x80 : 0)), r->resp_len = 1;
        break;
    case 0x0152: /* GET_BOOTMODE: 0 = application */
        r->resp[0] = 0, r->resp_len = 1;
        break;
    case 0x0188: /* GET_ACTIVE_UPDATE_SESSION: 3 = USB (this transfer), else the file's session (0 = none) */
        r->resp[0] = d->updating ? 3 : (uint8_t)d->session, r->resp_len = 1;
        break;
    default:
        r->status = 1;
        break;
    }
    r->done = 1;
    pthread_cond_broadcast(&bcd_cond);
    pthread_mutex_unlock(&sim_lock);
}

EXPORT void BixHidWin_scanningStart(void) { scanning = 1; }
EXPORT void BixHidWin_scanningStop(void) { scanning = 0; }
EXPORT void BixHidWin_setUiPostTextOutput(text_cb_t cb) { text_cb = cb; }
EXPORT void BixHidWin_setUiPostNotification(notif_cb_t cb) { notif_cb = cb; }
EXPORT void BixHidWin_setLoggingCallback(bhw_log_t cb) { bhw_log = cb; }
EXPORT void BixHidWin_enableDeviceLogging(int b) { device_logging = b; }
EXPORT void BixHidWin_setTimerDebugLevel(int lev) { timer_level = lev; }
EXPORT void BixHidWin_setBixLogLevel(uint8_t lev) { bix_level = lev; }
EXPORT void BixHidWin_setBCDClientLogLevel(uint8_t lev) { client_level = lev; }

EXPORT void BixHidWin_addDevice(void *handle, void *ctx)
{
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = sim_find(handle);
    if (d)
        current = d;
    pthread_mutex_unlock(&sim_lock);
}

EXPORT void BixHidWin_removeDevice(void *handle)
{
    pthread_mutex_lock(&sim_lock);
    if (current == handle)
        current = NULL;
    pthread_mutex_unlock(&sim_lock);
}

EXPORT int BixHidWin_isConnected(void)
{
    pthread_mutex_lock(&sim_lock);
    int c = current && current->present;
    pthread_mutex_unlock(&sim_lock);
    return c;
}

EXPORT int BixHidWin_sendCommand(uint16_t opcode, const uint8_t *input, uint16_t length, uint8_t *status,
                                 uint8_t *response, uint8_t *response_length)
{
    report *r = calloc(1, sizeof *r);
    r->bcd = 1;
    r->opcode = opcode;
    r->len = length < sizeof r->data ? length : sizeof r->data;
    if (input)
        memcpy(r->data, input, r->len);
    pthread_mutex_lock(&sim_lock);
    if (!current || sim_enqueue(current, r)) {
        pthread_mutex_unlock(&sim_lock);
        free(r);
        return 0;
    }
    while (!r->done)
        pthread_cond_wait(&bcd_cond, &sim_lock);
    pthread_mutex_unlock(&sim_lock);
    *status = r->status;
    memcpy(response, r->resp, r->resp_len);
    *response_length = r->resp_len;
    free(r);
    return 1;
}

EXPORT void BixHidWin_firmwareTransferTerminatedEarly(void)
{
    pthread_mutex_lock(&sim_lock);
    if (current)
        current->abort_transfer = 1;
    pthread_mutex_unlock(&sim_lock);
}

/* Blocks while the firmware goes to the device; the device then resets and comes back later. */
EXPORT int BixHidWin_transferFirmware(const char *fw_dir)
{
    char path[4096], msg[256];
    struct dirent *e;
    struct stat st;
    int loader = 0, found = 0, pct, stop;
    unsigned fwid = 0, fw[3] = {0};
    DIR *dir;
    pthread_mutex_lock(&sim_lock);
    sim_dev *d = current;
    int ok = d && d->present && !d->updating;
    if (ok)
        d->updating = 1, d->abort_transfer = 0;
    pthread_mutex_unlock(&sim_lock);
    if (!ok)
        return 0;
    if (fw_dir && (dir = opendir(fw_dir))) {
        while (!found && (e = readdir(dir))) {
            snprintf(path, sizeof path, "%s/%s", fw_dir, e->d_name);
            if (!stat(path, &st) && S_ISREG(st.st_mode))
                found = sim_read_marker(path, &loader, &fwid, fw) && !loader;
        }
        closedir(dir);
    }
    if (!found) {
        log_msg("BixHidWin: no firmware image in the folder");
        notify(NOTIF_FW_UPDATE_NOTIFICATION, 1);
        goto fail;
    }
    for (pct = 0; pct <= 100; pct += 10) {
        pthread_mutex_lock(&sim_lock);
        stop = !d->present || d->abort_transfer;
        pthread_mutex_unlock(&sim_lock);
        if (stop) {
            notify(NOTIF_FW_UPDATE_NOTIFICATION, 2);
            goto fail;
        }
        notify(NOTIF_FW_UPDATE_PROGRESS, pct);
        usleep(200000);
    }
    snprintf(msg, sizeof msg, "BixHidWin: firmware %u.%u.%u sent, device resets", fw[0], fw[1], fw[2]);
    log_msg(msg);
    notify(NOTIF_BCD_RESET, 0);
    sim_reset(d, d->pid, 1, fwid, fw, 0);
    pthread_mutex_lock(&sim_lock);
    d->updating = 0;
    pthread_mutex_unlock(&sim_lock);
    return 1;
fail:
    pthread_mutex_lock(&sim_lock);
    d->updating = 0;
    pthread_mutex_unlock(&sim_lock);
    return 0;
}
