/* Stand-in for the vendor's native device libraries (beats.dll, libBtp.dll, BixHidWin.dll) and the
 * Windows user32/kernel32/setupapi calls the program makes: shared declarations of the simulated
 * device table (see beats.c for the devices file and firmware file formats). */
#ifndef SIM_H
#define SIM_H
#include <pthread.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* BTP frame: 0xB7, command (LE16), status, data length (LE16), data. */
#define BTP_MAGIC 0xB7
#define BTP_HDR 6
#define BTP_MAX_DATA 1024
#define SIM_NAME_MAX 248           /* Bluetooth device name limit, bytes of UTF-8 */

typedef struct {
    uint8_t buf[BTP_HDR + BTP_MAX_DATA];
    uint32_t need, got;
} btp_rx;

uint32_t btp_frame(uint8_t *out, uint16_t cmd, uint8_t status, const uint8_t *data, uint32_t len);
int btp_rx_feed(btp_rx *rx, const uint8_t *chunk, uint32_t len);
#define BTP_RX_CMD(rx) ((uint16_t)((rx)->buf[1] | ((rx)->buf[2] << 8)))
#define BTP_RX_STATUS(rx) ((rx)->buf[3])
#define BTP_RX_LEN(rx) ((rx)->need - BTP_HDR)
#define BTP_RX_DATA(rx) ((rx)->buf + BTP_HDR)

typedef void (*hid_cb_t)(void *dev, const uint8_t *data, uint32_t len, void *ctx);

typedef struct report {
    struct report *next;
    int bcd;                       /* 1: BixHidWin command waiting for its answer */
    uint16_t opcode;
    uint8_t data[256];
    uint32_t len;
    uint8_t status, resp[256], resp_len;
    int done;
} report;

typedef struct sim_dev {
    struct sim_dev *next;          /* every instance ever made; handles stay valid */
    unsigned vid, pid, colour, fwid, fw[3], btp[3], battery, charging, silent, session;
    uint8_t mac[6];
    char serial[64], name[256];
    int present, rebooting, updating, prep_dfu, abort_transfer;
    hid_cb_t hid_cb;
    void *hid_ctx;
    report *q_head, *q_tail;
    int worker;                    /* the device's thread runs while it has something to answer */
    btp_rx rx;
    unsigned id;
    unsigned ev_next, ev_done;     /* hot-plug events of this instance are delivered in order */
} sim_dev;

extern pthread_mutex_t sim_lock;
extern sim_dev *sim_devs;

sim_dev *sim_find(void *handle);   /* call with sim_lock held */
void sim_log(const char *fmt, ...);
int sim_enqueue(sim_dev *d, report *r);   /* sim_lock held; -1 when unplugged */
void sim_reset(sim_dev *d, unsigned pid, int new_fw, unsigned fwid, const unsigned *fw, int wait_arrival);
int sim_read_marker(const char *path, int *loader, unsigned *fwid, unsigned *fw);
void sim_bcd_command(sim_dev *d, report *r);
void sim_remember(sim_dev *d);        /* sim_lock held: the device keeps name and firmware over a replug */
#endif
