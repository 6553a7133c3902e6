/* Stand-in for the Windows user32.dll / kernel32.dll calls the program makes (hook and hotkey calls
 * succeed, no events are ever delivered) and for setupapi.dll: the ports device class lists the
 * simulated devices (beats.c) that are in DFU mode (pid not a multiple of 16), with hardware ids
 * "USB\VID_xxxx&PID_xxxx&REV_0100" and "USB\VID_xxxx&PID_xxxx". */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sim.h"

#define ALIAS(name, target) EXPORT __typeof__(target) name __attribute__((alias(#target)));

EXPORT int SetWindowsHookEx(int id_hook, void *proc, void *instance, int thread_id) { return 1; }
EXPORT int UnhookWindowsHookEx(int hook) { return 1; }
EXPORT int CallNextHookEx(int hook, int code, void *wparam, void *lparam) { return 0; }
EXPORT int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk) { return 1; }
EXPORT int UnregisterHotKey(void *hwnd, int id) { return 1; }
EXPORT void *GetModuleHandle(const void *name) { return (void *)1; }
ALIAS(SetWindowsHookExA, SetWindowsHookEx)
ALIAS(SetWindowsHookExW, SetWindowsHookEx)
ALIAS(GetModuleHandleA, GetModuleHandle)
ALIAS(GetModuleHandleW, GetModuleHandle)

typedef struct {
    uint32_t b1;
    uint16_t b2, b3;
    uint8_t b4[8];
} guid_t;

typedef struct {
    uint32_t cbSize;
    guid_t ClassGuid;
    uint32_t DevInst;
    void *Reserved;
} sp_devinfo_data;

typedef struct {
    unsigned count;
    unsigned vid[64], pid[64];
} devinfo_set;

static const guid_t GUID_DEVCLASS_PORTS = {0x4D36E978, 0xE325, 0x11CE, {0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18}};

EXPORT void *SetupDiGetClassDevs(const guid_t *class_guid, const void *enumerator, void *hwnd, uint32_t flags)
{
    devinfo_set *set = calloc(1, sizeof *set);
    sim_dev *d;
    if (!set)
        return (void *)-1;
    if (class_guid && !memcmp(class_guid, &GUID_DEVCLASS_PORTS, sizeof(guid_t))) {
        pthread_mutex_lock(&sim_lock);
        for (d = sim_devs; d && set->count < 64; d = d->next)
            if (d->present && d->pid % 16) {
                set->vid[set->count] = d->vid;
                set->pid[set->count++] = d->pid;
            }
        pthread_mutex_unlock(&sim_lock);
    }
    return set;
}
ALIAS(SetupDiGetClassDevsW, SetupDiGetClassDevs)

EXPORT int SetupDiEnumDeviceInfo(devinfo_set *set, uint32_t index, sp_devinfo_data *data)
{
    if (!set || index >= set->count) {
        errno = 259; /* ERROR_NO_MORE_ITEMS */
        return 0;
    }
    data->ClassGuid = GUID_DEVCLASS_PORTS;
    data->DevInst = index;
    return 1;
}

EXPORT int SetupDiGetDeviceRegistryProperty(devinfo_set *set, sp_devinfo_data *data, uint32_t property, uint32_t *reg_type,
                                            uint8_t *buffer, uint32_t size, uint32_t *required)
{
    char ids[128];
    int n, i;
    if (!set || !data || data->DevInst >= set->count || property != 1 /* SPDRP_HARDWAREID */) {
        errno = 13; /* ERROR_INVALID_DATA */
        return 0;
    }
    unsigned vid = set->vid[data->DevInst], pid = set->pid[data->DevInst];
    n = snprintf(ids, sizeof ids, "USB\\VID_%04X&PID_%04X&REV_0100", vid, pid);
    n += 1 + snprintf(ids + n + 1, sizeof ids - n - 1, "USB\\VID_%04X&PID_%04X", vid, pid);
    ids[++n] = 0;
    n++;
    if (required)
        *required = (uint32_t)n * 2;
    if (reg_type)
        *reg_type = 7; /* REG_MULTI_SZ */
    if (!buffer || size < (uint32_t)n * 2) {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    for (i = 0; i < n; i++)
        buffer[2 * i] = (uint8_t)ids[i], buffer[2 * i + 1] = 0;
    return 1;
}
ALIAS(SetupDiGetDeviceRegistryPropertyW, SetupDiGetDeviceRegistryProperty)

EXPORT int SetupDiDestroyDeviceInfoList(devinfo_set *set)
{
    free(set);
    return 1;
}
