/* Stand-in for the sound card: the winmm.dll waveOut functions that NAudio 1.10
 * (WaveOutEvent, WaveOut.DeviceCount, WaveOut.GetCapabilities) calls, built as
 * libwinmm.so so Mono resolves DllImport("winmm.dll") to it. There is no real
 * audio device: one virtual output plays written buffers out in real time at the
 * format's byte rate. Each open device owns a buffer of about 100 ms that a
 * thread drains by the monotonic clock; a written header is copied into it as
 * soon as there is room and is then marked done, the way a real card's own
 * buffer keeps pace (WaveOutEvent polls the header flags, since native code
 * cannot set Mono's wait handle). If DJRUS_AUDIO_CAPTURE names a file, the
 * drained bytes are appended to it as raw PCM. */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { NOERROR = 0, BADDEVICEID = 2, INVALHANDLE = 5, NOMEM = 7, INVALPARAM = 11,
       BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { CALLBACK_TYPEMASK = 0x70000, CALLBACK_FUNCTION = 0x30000, WOM_DONE = 0x3BD, TIME_BYTES = 4 };

typedef struct wavehdr {          /* WAVEHDR, natural alignment (48 bytes on x64) */
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
    uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; uintptr_t reserved;
} WAVEHDR;
typedef void (*waveoutproc)(void *hwo, uint32_t msg, uintptr_t inst, WAVEHDR *hdr, uintptr_t p2);

typedef struct device {
    struct device *next;          /* in the list of open devices */
    pthread_mutex_t mu; pthread_cond_t cv;
    int quit, paused, fd;
    double rate, credit;          /* bytes per second; bytes the clock has owed since last drain */
    unsigned char *buf; size_t fill, cap, alloc;
    uint32_t played;              /* bytes drained since open or reset (TIME_BYTES) */
    WAVEHDR *head, *tail;         /* written but not yet taken, linked through lpNext */
    waveoutproc cb; uintptr_t inst;
} device;

/* Open devices. Every call holds this lock while it uses a device, so a stale or closed
   handle is refused (MMSYSERR_INVALHANDLE) instead of touched; the drain thread frees its
   own device once waveOutClose has taken it off the list. */
static pthread_mutex_t registry = PTHREAD_MUTEX_INITIALIZER;
static device *devices;
static uint32_t volume = 0xFFFFFFFFu;

static device *lookup(void *hwo) {     /* locks the registry; the caller unlocks it */
    pthread_mutex_lock(&registry);
    device *d = devices;
    while (d && d != hwo) d = d->next;
    return d;
}
static uint32_t unlock_registry(uint32_t result) { pthread_mutex_unlock(&registry); return result; }

static double now(void) {
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}
static int is_our_device(uintptr_t id) { return id == 0 || (uint32_t)id == 0xFFFFFFFFu; }

/* Move queued headers into the device buffer while it has room; returns those taken (for callbacks). */
static WAVEHDR *take(device *d) {
    WAVEHDR *done = NULL, **end = &done;
    while (d->head && d->fill < d->cap) {
        WAVEHDR *h = d->head;
        if (d->fill + h->dwBufferLength > d->alloc) {
            unsigned char *nb = realloc(d->buf, d->fill + h->dwBufferLength);
            if (!nb) break;
            d->buf = nb; d->alloc = d->fill + h->dwBufferLength;
        }
        memcpy(d->buf + d->fill, h->lpData, h->dwBufferLength);
        d->fill += h->dwBufferLength;
        d->head = h->lpNext; if (!d->head) d->tail = NULL;
        h->lpNext = NULL;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        if (d->cb) { *end = h; end = &h->lpNext; }
    }
    return done;
}

static void *drain(void *arg) {
    device *d = arg; double last = now();
    pthread_mutex_lock(&d->mu);
    while (!d->quit) {
        double t = now();
        if (!d->paused) {
            d->credit += (t - last) * d->rate;
            size_t n = d->credit < (double)d->fill ? (size_t)d->credit : d->fill;
            if (n) {
                if (d->fd >= 0 && write(d->fd, d->buf, n) < 0) { close(d->fd); d->fd = -1; }
                memmove(d->buf, d->buf + n, d->fill - n);
                d->fill -= n; d->played += (uint32_t)n; d->credit -= (double)n;
            }
            if (!d->fill) d->credit = 0;   /* an empty card plays nothing and owes nothing */
        }
        last = t;
        WAVEHDR *done = take(d);
        if (done) {                        /* WOM_DONE to a CALLBACK_FUNCTION client, without the lock */
            while (done && !d->quit) {
                WAVEHDR *h = done; done = h->lpNext; h->lpNext = NULL;
                pthread_mutex_unlock(&d->mu); d->cb(d, WOM_DONE, d->inst, h, 0); pthread_mutex_lock(&d->mu);
            }
            continue;
        }
        struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
        ts.tv_nsec += 5000000; if (ts.tv_nsec >= 1000000000) { ts.tv_sec++; ts.tv_nsec -= 1000000000; }
        pthread_cond_timedwait(&d->cv, &d->mu, &ts);
    }
    pthread_mutex_unlock(&d->mu);
    if (d->fd >= 0) close(d->fd);
    pthread_mutex_destroy(&d->mu); pthread_cond_destroy(&d->cv);
    free(d->buf); free(d);
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveOutGetDevCaps(uintptr_t id, void *caps, uint32_t size) {
    static const char name[] = "DjRUS Virtual Output";
    if (!is_our_device(id)) return BADDEVICEID;
    /* WAVEOUTCAPS[2]{A,W}: wMid, wPid, vDriverVersion, szPname[32], dwFormats, wChannels,
       wReserved1, dwSupport (+3 GUIDs). NAudio's struct is CharSet.Auto, which Mono on Linux
       marshals as 8-bit (size 100); the A/W variant is told by the size asked for. */
    int wide = size == 84 || size >= 132;
    size_t np = 8 + (wide ? 64 : 32);
    if (!caps || size < np) return INVALPARAM;
    unsigned char *p = caps;
    memset(p, 0, size);
    p[0] = 1;                                   /* wMid = MM_MICROSOFT */
    p[4] = 1;                                   /* vDriverVersion 1.0 */
    for (size_t i = 0; i < sizeof name; i++) p[8 + i * (wide ? 2 : 1)] = (unsigned char)name[i];
    if (size >= np + 12) {
        uint32_t formats = 0xFFFFF, support = 0x4 | 0x8;  /* all WAVE_FORMAT_*; VOLUME | LRVOLUME */
        memcpy(p + np, &formats, 4); p[np + 4] = 2; memcpy(p + np + 8, &support, 4);
    }
    return NOERROR;
}

uint32_t waveOutOpen(void **phwo, uintptr_t id, const unsigned char *fmt, uintptr_t callback,
                     uintptr_t inst, uint32_t flags) {
    if (!is_our_device(id)) return BADDEVICEID;
    if (!phwo || !fmt) return INVALPARAM;
    uint32_t rate, hz; uint16_t align;          /* WAVEFORMATEX is packed: rate at 4, byte rate at 8, align at 12 */
    memcpy(&hz, fmt + 4, 4); memcpy(&rate, fmt + 8, 4); memcpy(&align, fmt + 12, 2);
    if (!rate) rate = hz * align;
    if (!rate) return BADFORMAT;
    device *d = calloc(1, sizeof *d);
    if (!d) return NOMEM;
    d->rate = rate; d->cap = rate / 10 ? rate / 10 : 1; d->fd = -1;   /* about 100 ms of audio */
    if ((flags & CALLBACK_TYPEMASK) == CALLBACK_FUNCTION && callback) { d->cb = (waveoutproc)callback; d->inst = inst; }
    const char *capture = getenv("DJRUS_AUDIO_CAPTURE");
    if (capture && *capture) d->fd = open(capture, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0644);
    pthread_condattr_t ca; pthread_condattr_init(&ca); pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_mutex_init(&d->mu, NULL); pthread_cond_init(&d->cv, &ca); pthread_condattr_destroy(&ca);
    pthread_attr_t ta; pthread_attr_init(&ta); pthread_attr_setdetachstate(&ta, PTHREAD_CREATE_DETACHED);
    pthread_t th; int failed = pthread_create(&th, &ta, drain, d);
    pthread_attr_destroy(&ta);
    if (failed) {
        if (d->fd >= 0) close(d->fd);
        pthread_mutex_destroy(&d->mu); pthread_cond_destroy(&d->cv); free(d);
        return NOMEM;
    }
    pthread_mutex_lock(&registry); d->next = devices; devices = d; pthread_mutex_unlock(&registry);
    *phwo = d;
    return NOERROR;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *h, uint32_t size) {
    device *d = lookup(hwo);
    if (!d) return unlock_registry(INVALHANDLE);
    if (!h || size < sizeof *h) return unlock_registry(INVALPARAM);
    h->dwFlags |= WHDR_PREPARED;
    return unlock_registry(NOERROR);
}

uint32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *h, uint32_t size) {
    device *d = lookup(hwo);
    if (!d) return unlock_registry(INVALHANDLE);
    if (!h || size < sizeof *h) return unlock_registry(INVALPARAM);
    pthread_mutex_lock(&d->mu);
    if (h->dwFlags & WHDR_INQUEUE) {            /* the client is about to free it: forget it first */
        WAVEHDR **pp = &d->head, *prev = NULL;
        while (*pp && *pp != h) { prev = *pp; pp = &(*pp)->lpNext; }
        if (*pp) { *pp = h->lpNext; if (d->tail == h) d->tail = prev; }
        h->lpNext = NULL;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->mu);
    return unlock_registry(NOERROR);
}

uint32_t waveOutWrite(void *hwo, WAVEHDR *h, uint32_t size) {
    device *d = lookup(hwo);
    if (!d) return unlock_registry(INVALHANDLE);
    if (!h || size < sizeof *h) return unlock_registry(INVALPARAM);
    if (!(h->dwFlags & WHDR_PREPARED)) return unlock_registry(UNPREPARED);
    if (h->dwFlags & WHDR_INQUEUE) return unlock_registry(STILLPLAYING);
    pthread_mutex_lock(&d->mu);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return unlock_registry(NOERROR);
}

static uint32_t set_paused(void *hwo, int paused) {
    device *d = lookup(hwo);
    if (!d) return unlock_registry(INVALHANDLE);
    pthread_mutex_lock(&d->mu); d->paused = paused; pthread_cond_signal(&d->cv); pthread_mutex_unlock(&d->mu);
    return unlock_registry(NOERROR);
}
uint32_t waveOutPause(void *hwo) { return set_paused(hwo, 1); }
uint32_t waveOutRestart(void *hwo) { return set_paused(hwo, 0); }

uint32_t waveOutReset(void *hwo) {
    device *d = lookup(hwo);
    if (!d) return unlock_registry(INVALHANDLE);
    pthread_mutex_lock(&d->mu);
    WAVEHDR *list = d->head;
    for (WAVEHDR *h = list; h; h = h->lpNext) h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->head = d->tail = NULL;
    d->fill = 0; d->credit = 0; d->played = 0; d->paused = 0;
    waveoutproc cb = d->cb; uintptr_t inst = d->inst;
    pthread_mutex_unlock(&d->mu);
    unlock_registry(NOERROR);
    while (cb && list) {                         /* return them to a CALLBACK_FUNCTION client */
        WAVEHDR *h = list; list = h->lpNext; h->lpNext = NULL;
        cb(hwo, WOM_DONE, inst, h, 0);
    }
    return NOERROR;
}

uint32_t waveOutClose(void *hwo) {
    device *d = lookup(hwo), **pp = &devices;
    if (!d) return unlock_registry(INVALHANDLE);
    while (*pp != d) pp = &(*pp)->next;
    *pp = d->next;                              /* the drain thread frees it when it sees quit */
    pthread_mutex_lock(&d->mu); d->quit = 1; pthread_cond_signal(&d->cv); pthread_mutex_unlock(&d->mu);
    return unlock_registry(NOERROR);
}

uint32_t waveOutGetPosition(void *hwo, uint32_t *mmtime, uint32_t size) {
    device *d = lookup(hwo);
    if (!d) return unlock_registry(INVALHANDLE);
    if (!mmtime || size < 8) return unlock_registry(INVALPARAM);
    pthread_mutex_lock(&d->mu);
    mmtime[0] = TIME_BYTES; mmtime[1] = d->played;   /* MMTIME: wType, then u.cb */
    pthread_mutex_unlock(&d->mu);
    return unlock_registry(NOERROR);
}

/* One volume for the one card; the handle may also be a device id, as in winmm. */
uint32_t waveOutSetVolume(void *hwo, uint32_t v) {
    (void)hwo; pthread_mutex_lock(&registry); volume = v;
    return unlock_registry(NOERROR);
}
uint32_t waveOutGetVolume(void *hwo, uint32_t *v) {
    (void)hwo; if (!v) return INVALPARAM;
    pthread_mutex_lock(&registry); *v = volume;
    return unlock_registry(NOERROR);
}
