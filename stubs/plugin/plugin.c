/* Stand-in for the DorvoRix launch monitor and its native BLE library "plugin" (DorvoRixBluetooth.cs):
 * one simulated device, "DorvoRix-SIM", with only the functions the scripts call. Strings are UTF-16;
 * callbacks come from the library's own thread, as a BLE stack makes them. Written from how
 * DRANOFENConnector calls it and reads its notifications; not the maker's code.
 *
 * Commands written to it: [0x11, op, id, args...]: 0x81 detect (args: 1 on, 0 off), 0x82 club,
 * 0x83 status, 0x87 club data. Notifications (characteristic 86602102-..., a hex string):
 * [kind 0x11 answer / 0x71 status, state, id, ...]: 1 started (club head, ready; 0x64: waiting for the
 * ball, sent first at each detect on, then club head and ready set), 2 completed (ball),
 * 3 idle (result), 7 club data; int16 little-endian, x100 for speed and angles, x1 for spins.
 * A swing is a line appended to the file named by DORVORIX_SHOTS while detection is on: ball speed (m/s),
 * launch angle, direction, total spin (rpm), spin axis, back spin, side spin, club path, face angle,
 * attack angle, dynamic loft. With DORVORIX_OFF set, the device is powered off: a scan finds nothing. */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*scan_handler)(const uint16_t *addr, int addrLength, const uint16_t *name, int nameLength, int rssi);
typedef void (*state_handler)(int state);
typedef void (*value_handler)(const uint16_t *uuid, int uuidLength, const uint16_t *value, int valueLength);

#define NAME "DorvoRix-SIM"
#define ADDRESS "D0:52:1X:00:00:01"
#define SERIAL "DRX-SIM-000123"
#define NOTIFY_UUID "86602102-6b7e-439a-bdd1-489a3213e9bb"
#define SERIAL_UUID "86602001-6b7e-439a-bdd1-489a3213e9bb"
#define QUEUE 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t worker;
static int running, scanning, connected, detecting, detect_id;
static scan_handler on_scan;
static state_handler on_state;
static value_handler on_value;
static long shots_offset;
static int16_t club[4];

/* Events for the worker thread: a connection state (0..3) or a notification's bytes. */
static struct event { int state; int length; uint8_t bytes[24]; } events[QUEUE];
static int head, tail;

static void push(int state, const uint8_t *bytes, int length)
{
    events[tail % QUEUE].state = state;
    events[tail % QUEUE].length = length;
    if (length) memcpy(events[tail % QUEUE].bytes, bytes, length);
    tail++;
}

static void notify(uint8_t kind, uint8_t state, uint8_t id, const int16_t *values, int count)
{
    uint8_t bytes[24] = { kind, state, id };
    for (int i = 0; i < count; i++) {
        bytes[3 + 2 * i] = (uint8_t)(values[i] & 0xff);
        bytes[4 + 2 * i] = (uint8_t)((uint16_t)values[i] >> 8);
    }
    push(-1, bytes, 3 + 2 * count);
}

static void notify_state(uint8_t kind, uint8_t id)
{
    uint8_t bytes[5] = { kind, detecting ? 1 : 3, id, detecting ? 1 : 0, detecting ? 1 : 0 };
    push(-1, bytes, detecting ? 5 : 4);
}

static void utf16(const char *text, uint16_t *out)
{
    while ((*out++ = (uint8_t)*text++)) ;
}

static int same(const uint16_t *wide, int length, const char *text)
{
    for (int i = 0; i < length; i++) if (!text[i] || wide[i] != (uint8_t)text[i]) return 0;
    return text[length] == 0;
}

static int16_t scaled(double value, double scale)
{
    return (int16_t)lround(value * scale);
}

/* New complete lines of the swing file; a swing is taken while connected and detecting. */
static void read_swings(void)
{
    const char *path = getenv("DORVORIX_SHOTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    if (!file) return;
    fseek(file, shots_offset, SEEK_SET);
    while (fgets(line, sizeof line, file) && strchr(line, '\n')) {
        double v[11];
        shots_offset = ftell(file);
        if (sscanf(line, "%lf %lf %lf %lf %lf %lf %lf %lf %lf %lf %lf", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7], &v[8], &v[9], &v[10]) != 11 || !connected || !detecting) continue;
        int16_t ball[7] = { scaled(v[0], 100), scaled(v[1], 100), scaled(v[2], 100), scaled(v[3], 1), scaled(v[4], 100), scaled(v[5], 1), scaled(v[6], 1) };
        for (int i = 0; i < 4; i++) club[i] = scaled(v[7 + i], 100);
        detecting = 0;
        notify(0x11, 0x02, (uint8_t)detect_id, ball, 7);
    }
    fclose(file);
}

static void *run(void *unused)
{
    uint16_t name[32], address[32], uuid[40], text[64];
    int ticks = 0;
    utf16(NAME, name);
    utf16(ADDRESS, address);
    utf16(NOTIFY_UUID, uuid);
    while (1) {
        pthread_mutex_lock(&lock);
        if (!running) break;
        if (ticks++ % 20 == 5) read_swings();
        int report = scanning && !getenv("DORVORIX_OFF") && ticks % 20 == 10;
        struct event event = { 0 };
        int has_event = head < tail;
        if (has_event) event = events[head++ % QUEUE];
        scan_handler scan = on_scan;
        state_handler state = on_state;
        value_handler value = on_value;
        pthread_mutex_unlock(&lock);

        if (report && scan) scan(address, (int)strlen(ADDRESS), name, (int)strlen(NAME), -60);
        if (has_event && event.state >= 0 && state) state(event.state);
        if (has_event && event.state < 0 && value) {
            for (int i = 0; i < event.length; i++) {
                text[2 * i] = "0123456789ABCDEF"[event.bytes[i] >> 4];
                text[2 * i + 1] = "0123456789ABCDEF"[event.bytes[i] & 15];
            }
            text[2 * event.length] = 0;
            value(uuid, (int)strlen(NOTIFY_UUID), text, 2 * event.length);
        }
        if (!has_event) usleep(25000);
    }
    pthread_mutex_unlock(&lock);
    return unused;
}

int _open(void)
{
    pthread_mutex_lock(&lock);
    scanning = connected = detecting = 0;
    head = tail = 0;
    const char *path = getenv("DORVORIX_SHOTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    shots_offset = 0;
    if (file) {
        fseek(file, 0, SEEK_END);
        shots_offset = ftell(file);
        fclose(file);
    }
    int start = !running;
    running = 1;
    pthread_mutex_unlock(&lock);
    if (start) pthread_create(&worker, NULL, run, NULL);
    return 0;
}

int _close(void)
{
    pthread_mutex_lock(&lock);
    int was_running = running;
    running = 0;
    pthread_mutex_unlock(&lock);
    if (was_running && !pthread_equal(worker, pthread_self())) pthread_join(worker, NULL);
    return 0;
}

int _setScanResultHandler(scan_handler handler) { pthread_mutex_lock(&lock); on_scan = handler; pthread_mutex_unlock(&lock); return 0; }
int _setConnectionStateChangedHandler(state_handler handler) { pthread_mutex_lock(&lock); on_state = handler; pthread_mutex_unlock(&lock); return 0; }
int _setCharacteristicValueChangedHandler(value_handler handler) { pthread_mutex_lock(&lock); on_value = handler; pthread_mutex_unlock(&lock); return 0; }

int _startScan(int enableFilter) { pthread_mutex_lock(&lock); scanning = 1; pthread_mutex_unlock(&lock); return 0; }
int _stopScan(void) { pthread_mutex_lock(&lock); scanning = 0; pthread_mutex_unlock(&lock); return 0; }
int _discoverServices(void) { return 0; }

int _connect(const uint16_t *addr, int addrLength)
{
    pthread_mutex_lock(&lock);
    scanning = 0;
    connected = same(addr, addrLength, NAME) || same(addr, addrLength, ADDRESS);
    push(connected ? 2 : 0, NULL, 0);
    pthread_mutex_unlock(&lock);
    return connected ? 0 : -1;
}

int _disconnect(void)
{
    pthread_mutex_lock(&lock);
    connected = detecting = 0;
    push(0, NULL, 0);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* The serial number, in two calls: the first (no buffer) gives its length, the second fills the buffer. */
int _read(const uint16_t *uuid, int uuidLength, uint8_t **value, int *valueLength)
{
    int length = (int)strlen(SERIAL);
    if (!connected || !same(uuid, uuidLength, SERIAL_UUID)) return 0;
    if (value && *value && *valueLength >= length) memcpy(*value, SERIAL, length);
    *valueLength = length;
    return length;
}

int _write(const uint16_t *uuid, int uuidLength, const uint8_t *value, int valueLength)
{
    if (valueLength < 3 || value[0] != 0x11) return -1;
    pthread_mutex_lock(&lock);
    if (connected) {
        switch (value[1]) {
        case 0x81:
            detecting = valueLength > 3 && value[3] == 1;
            detect_id = value[2];
            if (detecting) {
                uint8_t waiting[5] = { 0x11, 0x01, value[2], 0x64, 0x00 };
                push(-1, waiting, 5);
            }
            notify_state(0x11, value[2]);
            break;
        case 0x83:
            notify_state(0x71, value[2]);
            break;
        case 0x87:
            notify(0x11, 0x07, value[2], club, 4);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return connected ? 0 : -1;
}
