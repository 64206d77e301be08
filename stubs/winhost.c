/*
 * Stand-in for the native Windows DLLs the program calls (kernel32, user32, iphlpapi, wlanapi),
 * mapped onto this library by the MONO_CONFIG file that winhost.sh writes. It also supplies
 * getifaddrs for Mono's libc calls so the adapter carries a Windows GUID identity.
 *
 * - AttachConsole, SendMessage: no native consoles or window procedures exist under Mono's X11
 *   driver, so they succeed without effect.
 * - WindowFromPoint: the X window under the point on $DISPLAY (libX11, loaded when first asked);
 *   Mono's X11 driver uses X window ids as window handles.
 * - GetExtendedTcpTable: the machine's real IPv4 TCP table, read from /proc/net/tcp.
 * - Wlan*: a device stand-in. Its one interface is $WINHOST_GUID; the networks it "hears" are the
 *   lines "ssid|bssid|signal|phy|kHz|secured" of $WINHOST_STATE/wlan-networks.txt, and its
 *   automatic-connection switch is kept in $WINHOST_STATE/wlan-autoconf.
 * - winhost_getifaddrs: the real list, with $WINHOST_IFNAME renamed to $WINHOST_GUID and
 *   $WINHOST_HIDE (the other end of the virtual cable) left out.
 * - open: preloaded (LD_PRELOAD), it answers /proc/net/route, where Mono looks up an adapter's
 *   gateways by name, from the live routing table with $WINHOST_IFNAME renamed to $WINHOST_GUID.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;

int AttachConsole(int pid) { (void)pid; return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { (void)hwnd; (void)msg; (void)wparam; (void)lparam; return NULL; }
void *SendMessageW(void *hwnd, int msg, void *wparam, void *lparam) { return SendMessage(hwnd, msg, wparam, lparam); }

typedef unsigned long xwindow_t;

void *WindowFromPoint(int64_t point)
{
    static void *display;
    static xwindow_t (*root_window)(void *, int);
    static int (*default_screen)(void *);
    static int (*translate)(void *, xwindow_t, xwindow_t, int, int, int *, int *, xwindow_t *);
    if (!display) {
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
        void *(*open_display)(const char *) = x11 ? (void *(*)(const char *))dlsym(x11, "XOpenDisplay") : NULL;
        if (!open_display || !(display = open_display(NULL))) return NULL;
        root_window = (xwindow_t (*)(void *, int))dlsym(x11, "XRootWindow");
        default_screen = (int (*)(void *))dlsym(x11, "XDefaultScreen");
        translate = (int (*)(void *, xwindow_t, xwindow_t, int, int, int *, int *, xwindow_t *))dlsym(x11, "XTranslateCoordinates");
    }
    int x = (int32_t)point, y = (int32_t)(point >> 32), local_x, local_y;
    xwindow_t root = root_window(display, default_screen(display)), window = root, child;
    /* Descends from the root through the mapped child that holds the point. */
    while (translate(display, root, window, x, y, &local_x, &local_y, &child) && child) window = child;
    return window == root ? NULL : (void *)window;
}

/* ---- iphlpapi ---- */

/* Linux st codes 1..11 to MIB_TCP_STATE: ESTABLISHED 5, SYN_SENT 3, SYN_RECV 4, FIN_WAIT1 6,
   FIN_WAIT2 7, TIME_WAIT 11, CLOSE 1, CLOSE_WAIT 8, LAST_ACK 10, LISTEN 2, CLOSING 9. */
static const uint32_t tcp_states[] = { 12, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

uint32_t GetExtendedTcpTable(void *table, int32_t *size, int order, int af, int table_class, uint32_t reserved)
{
    (void)order; (void)table_class; (void)reserved;
    if (af != 2) return 87; /* ERROR_INVALID_PARAMETER: only AF_INET */
    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return 1;
    uint32_t (*rows)[6] = malloc(4096 * sizeof *rows);
    uint32_t count = 0;
    char line[512];
    fgets(line, sizeof line, f); /* header */
    while (count < 4096 && fgets(line, sizeof line, f)) {
        unsigned local, lport, remote, rport, st;
        if (sscanf(line, " %*u: %8X:%4X %8X:%4X %2X", &local, &lport, &remote, &rport, &st) != 5) continue;
        uint32_t *r = rows[count++];
        r[0] = st < 12 ? tcp_states[st] : 12;
        r[1] = local; r[2] = __builtin_bswap16((uint16_t)lport); r[3] = remote; r[4] = __builtin_bswap16((uint16_t)rport); r[5] = 0;
    }
    fclose(f);
    int32_t needed = (int32_t)(4 + count * sizeof rows[0]);
    uint32_t status = 0;
    if (!table || *size < needed) status = 122; /* ERROR_INSUFFICIENT_BUFFER */
    else { memcpy(table, &count, 4); memcpy((char *)table + 4, rows, count * sizeof rows[0]); }
    *size = needed;
    free(rows);
    return status;
}

/* ---- wlanapi ---- */

static void state_path(char *out, size_t len, const char *name)
{
    const char *dir = getenv("WINHOST_STATE");
    snprintf(out, len, "%s/%s", dir ? dir : ".", name);
}

static int parse_guid(const char *text, guid_t *g)
{
    unsigned d1, d2, d3, b[8];
    if (sscanf(text, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
    g->d1 = d1; g->d2 = (uint16_t)d2; g->d3 = (uint16_t)d3;
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)b[i];
    return 1;
}

/* 0 when the GUID is the stand-in's WLAN interface, else ERROR_NOT_FOUND. */
static uint32_t check_interface(const guid_t *id)
{
    guid_t own;
    const char *text = getenv("WINHOST_GUID");
    return text && parse_guid(text, &own) && memcmp(&own, id, sizeof own) == 0 ? 0 : 1168;
}

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle)
{
    (void)version; (void)reserved;
    *negotiated = 2;
    *handle = (void *)(intptr_t)1;
    return 0;
}

uint32_t WlanCloseHandle(void *handle, void *reserved) { (void)handle; (void)reserved; return 0; }
void WlanFreeMemory(void *memory) { free(memory); }

/* WLAN_INTERFACE_INFO_LIST: count, index, then 532-byte entries (GUID, description, state). */
uint32_t WlanEnumInterfaces(void *handle, void *reserved, void **list)
{
    (void)handle; (void)reserved;
    guid_t id;
    const char *text = getenv("WINHOST_GUID");
    int present = text && parse_guid(text, &id);
    uint8_t *buffer = calloc(1, 8 + 532);
    uint32_t count = present ? 1 : 0;
    memcpy(buffer, &count, 4);
    if (present) {
        memcpy(buffer + 8, &id, 16);
        const char *name = "Wireless Network Adapter (stand-in)";
        for (int i = 0; name[i]; i++) buffer[8 + 16 + i * 2] = (uint8_t)name[i];
        uint32_t connected = 1;
        memcpy(buffer + 8 + 528, &connected, 4);
    }
    *list = buffer;
    return 0;
}

/* WLAN_BSS_LIST: total size, count, then 360-byte WLAN_BSS_ENTRY records. */
uint32_t WlanGetNetworkBssList(void *handle, const guid_t *id, void *ssid, int type, int security, void *reserved, void **list)
{
    (void)handle; (void)ssid; (void)type; (void)security; (void)reserved;
    uint32_t status = check_interface(id);
    if (status) return status;
    char path[4096], line[512];
    state_path(path, sizeof path, "wlan-networks.txt");
    FILE *f = fopen(path, "r");
    uint32_t count = 0, capacity = 64;
    uint8_t *buffer = calloc(1, 8 + capacity * 360);
    while (f && count < capacity && fgets(line, sizeof line, f)) {
        char name[64], bssid[32];
        unsigned signal, phy, khz, secured, b[6];
        if (line[0] == '#' || sscanf(line, "%63[^|]|%31[^|]|%u|%u|%u|%u", name, bssid, &signal, &phy, &khz, &secured) != 6) continue;
        if (sscanf(bssid, "%2x:%2x:%2x:%2x:%2x:%2x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6) continue;
        uint8_t *e = buffer + 8 + count++ * 360;
        uint32_t length = (uint32_t)strlen(name) > 32 ? 32 : (uint32_t)strlen(name);
        memcpy(e, &length, 4);
        memcpy(e + 4, name, length);
        for (int i = 0; i < 6; i++) e[40 + i] = (uint8_t)b[i];
        memcpy(e + 52, &phy, 4);
        int32_t rssi = -100 + (int32_t)signal / 2;
        memcpy(e + 56, &rssi, 4);
        memcpy(e + 60, &signal, 4);
        uint16_t capability = secured ? 0x11 : 0x01;
        memcpy(e + 88, &capability, 2);
        memcpy(e + 92, &khz, 4);
    }
    if (f) fclose(f);
    uint32_t size = 8 + count * 360;
    memcpy(buffer, &size, 4);
    memcpy(buffer + 4, &count, 4);
    *list = buffer;
    return 0;
}

static int read_autoconf(void)
{
    char path[4096];
    state_path(path, sizeof path, "wlan-autoconf");
    FILE *f = fopen(path, "r");
    int value = 1;
    if (f) { if (fscanf(f, "%d", &value) != 1) value = 1; fclose(f); }
    return value != 0;
}

/* Opcode 1 is wlan_intf_opcode_autoconf_enabled, a BOOL. */
uint32_t WlanQueryInterface(void *handle, const guid_t *id, int opcode, void *reserved, uint32_t *size, void **data, int *type)
{
    (void)handle; (void)reserved;
    uint32_t status = check_interface(id);
    if (status) return status;
    if (opcode != 1) return 50; /* ERROR_NOT_SUPPORTED */
    int32_t *value = malloc(sizeof *value);
    *value = read_autoconf();
    *data = value;
    *size = sizeof *value;
    if (type) *type = 0;
    return 0;
}

uint32_t WlanSetInterface(void *handle, const guid_t *id, int opcode, uint32_t size, const int32_t *data, void *reserved)
{
    (void)handle; (void)reserved;
    uint32_t status = check_interface(id);
    if (status) return status;
    if (opcode != 1 || size != 4) return 87;
    char path[4096];
    state_path(path, sizeof path, "wlan-autoconf");
    FILE *f = fopen(path, "w");
    if (!f) return 5; /* ERROR_ACCESS_DENIED */
    fprintf(f, "%d\n", *data != 0);
    fclose(f);
    return 0;
}

/* ---- libc getifaddrs for Mono ---- */

int winhost_getifaddrs(struct ifaddrs **list)
{
    int result = getifaddrs(list);
    if (result != 0) return result;
    const char *ifname = getenv("WINHOST_IFNAME"), *guid = getenv("WINHOST_GUID"), *hide = getenv("WINHOST_HIDE");
    static char *renamed;
    if (guid && !renamed) renamed = strdup(guid);
    /* glibc frees the whole list through its head, so only later entries are unlinked. */
    for (struct ifaddrs *prev = NULL, *entry = *list; entry; ) {
        if (hide && prev && strcmp(entry->ifa_name, hide) == 0) { prev->ifa_next = entry->ifa_next; entry = entry->ifa_next; continue; }
        if (ifname && renamed && strcmp(entry->ifa_name, ifname) == 0) entry->ifa_name = renamed;
        prev = entry;
        entry = entry->ifa_next;
    }
    return 0;
}

/* ---- libc open: /proc/net/route under the adapter's GUID identity ---- */

int open(const char *path, int flags, ...)
{
    static int (*real_open)(const char *, int, ...);
    if (!real_open) real_open = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open");
    va_list args;
    va_start(args, flags);
    mode_t mode = (flags & (O_CREAT | O_TMPFILE)) ? va_arg(args, mode_t) : 0;
    va_end(args);
    if (strcmp(path, "/proc/net/route") != 0) return real_open(path, flags, mode);
    const char *ifname = getenv("WINHOST_IFNAME"), *guid = getenv("WINHOST_GUID");
    if (!ifname || !guid) return real_open(path, flags, mode);
    int fd = real_open(path, O_RDONLY);
    FILE *in = fd < 0 ? NULL : fdopen(fd, "r");
    if (!in) return fd;
    /* A fresh in-memory copy of the table on each open; lines start with the interface name. */
    int copy = memfd_create("route", 0);
    size_t length = strlen(ifname);
    char line[512];
    while (copy >= 0 && fgets(line, sizeof line, in)) {
        if (strncmp(line, ifname, length) == 0 && line[length] == '\t') dprintf(copy, "%s%s", guid, line + length);
        else dprintf(copy, "%s", line);
    }
    fclose(in);
    if (copy >= 0) lseek(copy, 0, SEEK_SET);
    return copy;
}
