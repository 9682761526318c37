/*
 * A stand-in for the recorder vendor's native XCloudSDK.dll, so that JfSdkService runs on Linux
 * (built by tests/RenraTo.Tests into its output as libXCloudSDK.dll.so). Written from the program's
 * calls (src/Services/XCloudSdk.cs, JfSdkService.cs); it exports only the functions the windows reach.
 *
 * It plays one recorder, at the address XCLOUD_STUB_ADDRESS (default 127.0.0.1, any port), with one
 * account: user XCLOUD_STUB_USER (default "admin"), password XCLOUD_STUB_PASSWORD (default "1234").
 * A login to another address is refused at once (return < 0); one with other credentials is taken
 * as a request and refused by its 12001 reply (nParam1 < 0), as a recorder answers over the network.
 * The recorder has CHANNELS channels, each with one file per hour for every hour that has ended by
 * the local clock, recorded at RATE_KIB KiB/s. Searches, playback, downloads and local files are
 * answered from these rules. Replies come by callback from a worker thread before the call returns
 * (a recorder on a fast network), carrying the caller's nSeq; downloads start REPLY_MS after it.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define CHANNELS 16
#define RATE_KIB 64         /* recording bitrate, KiB per second */
#define REPLY_MS 20         /* delay before a download's first chunk */
#define CHUNK_MS 5          /* delay between download chunks (one recorded second each) */
#define MAX_FILES 64        /* files per search answer */
#define MAX_SESSIONS 16
#define MAX_HANDLES 256

/* Message ids the program waits for */
enum { MSG_LOGIN = 12001, MSG_PLAY = 12004, MSG_PROGRESS = 12005, MSG_FILES = 12105,
       MSG_STATE = 13002, MSG_DATA = 1426, STATE_DATA_END = 9 };
/* This stand-in's error codes */
enum { ERR_PARAM = -1, ERR_SESSION = -2, ERR_CONNECT = -3, ERR_PASSWORD = -4, ERR_NOT_LOGGED = -5,
       ERR_NO_RECORD = -6, ERR_FILE = -7, ERR_HANDLE = -8 };

typedef int (*msg_cb)(int hObject, int nMsgId, int p1, int p2, int p3, const char *szString,
                      void *pObject, int64_t lParam, int nSeq, void *pUserData, void *pMsg);

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct { msg_cb cb; void *user; } sessions[MAX_SESSIONS];      /* hUser = index */
static struct { int used, download; volatile int stop; int64_t total_ms, pos_ms; int paused, speed, volume; }
    handles[MAX_HANDLES];                                             /* handle = index, from 1 */
static int next_handle;
static char set_user[128], set_pwd[128];    /* credentials given for the recorder */
static int logged_in;

static const char *env(const char *name, const char *fallback)
{
    const char *v = getenv(name);
    return v ? v : fallback;
}

static void msleep(int ms) { usleep(ms * 1000); }

/* ---------- replies ---------- */

static void deliver(int hUser, int hObject, int id, int p1, int64_t lParam, int seq, void *obj)
{
    pthread_mutex_lock(&mu);
    if (hUser >= 0 && hUser < MAX_SESSIONS && sessions[hUser].cb)
        sessions[hUser].cb(hObject, id, p1, 0, 0, NULL, obj, lParam, seq, sessions[hUser].user, NULL);
    pthread_mutex_unlock(&mu);
}

typedef struct { int hUser, id, p1, seq; int64_t lParam; char *text; } reply_t;

static void *reply_now(void *arg)
{
    reply_t *r = arg;
    deliver(r->hUser, 0, r->id, r->p1, r->lParam, r->seq, r->text);
    free(r->text);
    free(r);
    return NULL;
}

/* Sends a message from another thread, delivered before the caller's call returns; text goes in pObject. */
static void post(int hUser, int id, int p1, int64_t lParam, int seq, const char *text)
{
    reply_t *r = calloc(1, sizeof *r);
    *r = (reply_t){ hUser, id, p1, seq, lParam, text ? strdup(text) : NULL };
    pthread_t t;
    pthread_create(&t, NULL, reply_now, r);
    pthread_join(t, NULL);
}

/* ---------- JSON and time ---------- */

static int utf8(unsigned c, char *o)
{
    if (c < 0x80) { o[0] = (char)c; return 1; }
    if (c < 0x800) { o[0] = (char)(0xC0 | c >> 6); o[1] = (char)(0x80 | (c & 0x3F)); return 2; }
    o[0] = (char)(0xE0 | c >> 12); o[1] = (char)(0x80 | (c >> 6 & 0x3F)); o[2] = (char)(0x80 | (c & 0x3F));
    return 3;
}

/* Copies the value of "key" (a string, unescaped, or a bare number) into out; 0 when absent. */
static int jget(const char *js, const char *key, char *out, size_t n)
{
    char pat[64];
    snprintf(pat, sizeof pat, "\"%s\"", key);
    const char *p = js;
    for (;;) {
        if (!p || !(p = strstr(p, pat))) return 0;
        p += strlen(pat);
        while (*p == ' ') p++;
        if (*p == ':') break;
    }
    for (p++; *p == ' ' || *p == '['; p++) {}
    size_t k = 0;
    if (*p == '"') {
        for (p++; *p && *p != '"' && k + 4 < n; p++) {
            if (*p != '\\') { out[k++] = *p; continue; }
            p++;
            unsigned c;
            if (*p == 'u' && sscanf(p + 1, "%4x", &c) == 1) { k += utf8(c, out + k); p += 4; }
            else if (*p) out[k++] = *p == 'n' ? '\n' : *p == 't' ? '\t' : *p;
            else break;
        }
    } else {
        while (*p && !strchr(",}] ", *p) && k + 1 < n) out[k++] = *p++;
    }
    out[k] = 0;
    return 1;
}

static int jint(const char *js, const char *key, int fallback)
{
    char v[32];
    return jget(js, key, v, sizeof v) ? (int)strtol(v, NULL, 0) : fallback;
}

/* "yyyy-MM-dd HH:mm:ss" as seconds on the recorder's clock; -1 when unreadable. */
static time_t jtime(const char *js, const char *key)
{
    char v[64];
    struct tm t = { 0 };
    if (!jget(js, key, v, sizeof v) ||
        sscanf(v, "%d-%d-%d %d:%d:%d", &t.tm_year, &t.tm_mon, &t.tm_mday, &t.tm_hour, &t.tm_min, &t.tm_sec) != 6)
        return -1;
    t.tm_year -= 1900;
    t.tm_mon--;
    return timegm(&t);
}

static void fmt(time_t s, const char *f, char *out, size_t n)
{
    struct tm t;
    gmtime_r(&s, &t);
    strftime(out, n, f, &t);
}

/* Last second of the last hour that has ended: everything up to it is recorded. */
static time_t recorded_until(void)
{
    time_t now = time(NULL);
    struct tm t;
    localtime_r(&now, &t);
    return timegm(&t) / 3600 * 3600 - 1;
}

/* ---------- sessions, handles, login ---------- */

static int is_recorder(const char *devId)
{
    const char *a = env("XCLOUD_STUB_ADDRESS", "127.0.0.1");
    size_t n = strlen(a);
    return devId && strncmp(devId, a, n) == 0 && (devId[n] == 0 || devId[n] == ':');
}

static int check(int hUser, const char *devId)
{
    if (hUser < 0 || hUser >= MAX_SESSIONS || !sessions[hUser].cb) return ERR_SESSION;
    return is_recorder(devId) && logged_in ? 0 : ERR_NOT_LOGGED;
}

static int new_handle(int64_t total_ms, int download)
{
    int h = ERR_HANDLE;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_HANDLES - 1 && h < 0; i++) {
        next_handle = next_handle % (MAX_HANDLES - 1) + 1;
        if (!handles[next_handle].used) h = next_handle;
    }
    if (h > 0) {
        memset(&handles[h], 0, sizeof handles[h]);
        handles[h].used = 1; handles[h].download = download; handles[h].total_ms = total_ms;
        handles[h].volume = 100;
    }
    pthread_mutex_unlock(&mu);
    return h;
}

static int valid(int h) { return h > 0 && h < MAX_HANDLES && handles[h].used; }

int XCloudSDK_Init(const char *json) { (void)json; return 0; }

/* Ends the library: every session is dropped (the program may call this more than once). */
void XCloudSDK_UnInit(void)
{
    pthread_mutex_lock(&mu);
    memset(sessions, 0, sizeof sessions);
    logged_in = 0;
    pthread_mutex_unlock(&mu);
}

int XCloudSDK_RegisterCallback(msg_cb cb, void *user)
{
    int h = ERR_SESSION;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_SESSIONS && h < 0; i++)
        if (!sessions[i].cb) { sessions[i].cb = cb; sessions[i].user = user; h = i; }
    pthread_mutex_unlock(&mu);
    return cb ? h : ERR_PARAM;
}

int XCloudSDK_Device_SetLocalUserNameAndPwd(const char *devId, const char *user, const char *pwd)
{
    if (!devId || !user || !pwd) return ERR_PARAM;
    if (is_recorder(devId)) {
        snprintf(set_user, sizeof set_user, "%s", user);
        snprintf(set_pwd, sizeof set_pwd, "%s", pwd);
    }
    return 0;
}

int XCloudSDK_Device_DevLogin(int hUser, const char *devId, int nSeq)
{
    if (hUser < 0 || hUser >= MAX_SESSIONS || !sessions[hUser].cb) return ERR_SESSION;
    if (!is_recorder(devId)) return ERR_CONNECT;
    logged_in = strcmp(set_user, env("XCLOUD_STUB_USER", "admin")) == 0 &&
                strcmp(set_pwd, env("XCLOUD_STUB_PASSWORD", "1234")) == 0;
    post(hUser, MSG_LOGIN, logged_in ? 0 : ERR_PASSWORD, 0, nSeq, NULL);
    return 0;
}

/* ---------- search ---------- */

/* Answers with the hourly files of the channel that overlap [BeginTime, EndTime], at most MAX_FILES. */
int XCloudSDK_Device_FindRecordFile(int hUser, const char *devId, const char *json, int nSeq)
{
    int rc = check(hUser, devId);
    if (rc < 0) return rc;
    int ch = jint(json, "Channel", 0);
    time_t b = jtime(json, "BeginTime"), e = jtime(json, "EndTime"), last = recorded_until();
    if (b < 0 || e < 0) return ERR_PARAM;
    if (e > last) e = last;

    char *out = malloc(MAX_FILES * 256 + 64), day[16], hh[4], begin[24], end[24];
    size_t len = (size_t)sprintf(out, "{\"Name\":\"OPFileQuery\",\"OPFileQuery\":[");
    int n = 0;
    for (time_t h = b / 3600; ch >= 0 && ch < CHANNELS && b <= e && h <= e / 3600 && n < MAX_FILES; h++, n++) {
        time_t s = h * 3600;
        fmt(s, "%Y-%m-%d", day, sizeof day);
        fmt(s, "%H", hh, sizeof hh);
        fmt(s, "%Y-%m-%d %H:%M:%S", begin, sizeof begin);
        fmt(s + 3599, "%Y-%m-%d %H:%M:%S", end, sizeof end);
        len += (size_t)sprintf(out + len,
            "%s{\"BeginTime\":\"%s\",\"EndTime\":\"%s\",\"FileLength\":\"0x%08X\","
            "\"FileName\":\"/idea0/%s/%03d/%s.00.00-%s.59.59[R][@%lx][0].h264\",\"DiskNo\":0,\"SerialNo\":%ld}",
            n ? "," : "", begin, end, 3600u * RATE_KIB, day, ch + 1, hh, hh, (long)h, (long)h);
    }
    strcpy(out + len, "]}");
    post(hUser, MSG_FILES, 0, 0, nSeq, out);
    free(out);
    return 0;
}

/* ---------- remote playback ---------- */

/* Reads a recorder file name (/ideaD/yyyy-MM-dd/NNN/HH.mm.ss-HH.mm.ss...) into channel and times. */
static int device_file(const char *name, int *ch, time_t *b, time_t *e)
{
    struct tm t = { 0 };
    int h2, m2, s2;
    if (sscanf(name, "/idea%*d/%d-%d-%d/%d/%d.%d.%d-%d.%d.%d", &t.tm_year, &t.tm_mon, &t.tm_mday, ch,
               &t.tm_hour, &t.tm_min, &t.tm_sec, &h2, &m2, &s2) != 10)
        return 0;
    t.tm_year -= 1900; t.tm_mon--; (*ch)--;
    *b = timegm(&t);
    *e = *b - (t.tm_hour * 3600 + t.tm_min * 60 + t.tm_sec) + h2 * 3600 + m2 * 60 + s2;
    return 1;
}

static int start_play(int hUser, const char *devId, int ch, time_t b, time_t e, int nSeq)
{
    int rc = check(hUser, devId);
    if (rc < 0) return rc;
    if (ch < 0 || ch >= CHANNELS || b < 0 || e < b) return ERR_PARAM;
    if (b > recorded_until()) return ERR_NO_RECORD;
    int h = new_handle((int64_t)(e - b + 1) * 1000, 0);
    if (h > 0) post(hUser, MSG_PLAY, 0, h, nSeq, NULL);
    return h;
}

int XCloudSDK_Device_MediaRecordPlayByTime(int hUser, const char *devId, const char *json, void *hWnd, int nSeq)
{
    (void)hWnd;
    return start_play(hUser, devId, jint(json, "Channel", -1), jtime(json, "BeginTime"), jtime(json, "EndTime"), nSeq);
}

int XCloudSDK_Device_MediaRecordPlay(int hUser, const char *devId, const char *json, void *hWnd, int nSeq)
{
    char name[512];
    int ch;
    time_t b, e;
    (void)hWnd;
    if (!jget(json, "FileName", name, sizeof name) || !device_file(name, &ch, &b, &e)) return ERR_PARAM;
    return start_play(hUser, devId, ch, b, e, nSeq);
}

int XCloudSDK_Device_MediaPause(int h, int pause)
{
    if (!valid(h)) return ERR_HANDLE;
    handles[h].paused = pause;
    return 0;
}

/* Stops a playback, or a download (its worker then ends and frees the handle). */
void XCloudSDK_Device_StopMediaPlay(int h)
{
    if (!valid(h)) return;
    if (handles[h].download) handles[h].stop = 1;
    else handles[h].used = 0;
}

/* ---------- downloads ---------- */

typedef struct { int h, hUser, seq, ch; time_t b, e; FILE *f; } job_t;

/* Writes one recorded second per chunk to the file (or sends it as data), with progress, then the end. */
static void *download(void *arg)
{
    job_t *j = arg;
    const int n = RATE_KIB * 1024;
    unsigned char *buf = malloc(n);
    time_t total = j->e - j->b + 1;
    msleep(REPLY_MS);
    for (time_t s = j->b; s <= j->e && !handles[j->h].stop; s++) {
        for (int i = 0; i < n; i++) buf[i] = (unsigned char)(s * 31 + i + j->ch);
        if (j->f) { fwrite(buf, 1, n, j->f); fflush(j->f); }
        else deliver(j->hUser, j->h, MSG_DATA, n, 0, j->seq, buf);
        deliver(j->hUser, 0, MSG_PROGRESS, (int)((s - j->b + 1) * 100 / total), j->h, j->seq, NULL);
        msleep(CHUNK_MS);
    }
    if (j->f) fclose(j->f);
    if (!handles[j->h].stop) deliver(j->hUser, j->h, MSG_STATE, STATE_DATA_END, 0, j->seq, NULL);
    handles[j->h].used = 0;
    free(buf);
    free(j);
    return NULL;
}

/* Starts the download of the recorded part of [b, e] on ch, to path (empty: sent as data). */
static int start_download(int hUser, const char *devId, int ch, time_t b, time_t e, const char *path, int nSeq)
{
    int rc = check(hUser, devId);
    if (rc < 0) return rc;
    if (ch < 0 || ch >= CHANNELS || b < 0 || e < b) return ERR_PARAM;
    time_t last = recorded_until();
    if (b > last) return ERR_NO_RECORD;
    if (e > last) e = last;
    FILE *f = NULL;
    if (*path && !(f = fopen(path, "wb"))) return ERR_FILE;
    int h = new_handle((int64_t)(e - b + 1) * 1000, 1);
    if (h < 0) { if (f) fclose(f); return h; }
    job_t *j = malloc(sizeof *j);
    *j = (job_t){ h, hUser, nSeq, ch, b, e, f };
    pthread_t t;
    pthread_create(&t, NULL, download, j);
    pthread_detach(t);
    return h;
}

int XCloudSDK_Device_MediaRecordDownloadByTime(int hUser, const char *devId, const char *json, int nSeq)
{
    char path[1024] = "";
    jget(json, "FileName", path, sizeof path);
    return start_download(hUser, devId, jint(json, "Channel", -1), jtime(json, "BeginTime"), jtime(json, "EndTime"), path, nSeq);
}

int XCloudSDK_Device_MediaRecordDownload(int hUser, const char *devId, const char *json, int nSeq)
{
    char name[512], path[1024] = "";
    int ch;
    time_t b, e;
    if (!jget(json, "FileName", name, sizeof name) || !device_file(name, &ch, &b, &e)) return ERR_PARAM;
    jget(json, "FilePath", path, sizeof path);
    return start_download(hUser, devId, ch, b, e, path, nSeq);
}

/* ---------- local files and play control ---------- */

/* Opens a local recording; its length follows from its size at RATE_KIB. */
int XCloudSDK_Play_OpenFilePlay(int hUser, const char *path, void *hWnd, int decodeType, void *param)
{
    struct stat st;
    (void)hWnd; (void)decodeType; (void)param;
    if (hUser < 0 || hUser >= MAX_SESSIONS || !sessions[hUser].cb) return ERR_SESSION;
    if (!path || stat(path, &st) != 0 || !S_ISREG(st.st_mode)) return ERR_FILE;
    return new_handle((int64_t)st.st_size * 1000 / (RATE_KIB * 1024), 0);
}

int64_t XCloudSDK_Play_GetTotalTimeMS(int h) { return valid(h) ? handles[h].total_ms : ERR_HANDLE; }

int64_t XCloudSDK_Play_GetPlayedTimeMS(int h) { return valid(h) ? handles[h].pos_ms : ERR_HANDLE; }

int XCloudSDK_Play_SetPlayPositionMS(int h, int64_t ms)
{
    if (!valid(h)) return ERR_HANDLE;
    if (ms < 0 || ms > handles[h].total_ms) return ERR_PARAM;
    handles[h].pos_ms = ms;
    return 0;
}

int XCloudSDK_Play_SetPlaySpeed(int h, int speed)
{
    if (!valid(h)) return ERR_HANDLE;
    handles[h].speed = speed;
    return 0;
}

int XCloudSDK_Play_PlaySound(int h, int volume, int nSeq)
{
    (void)nSeq;
    if (!valid(h)) return ERR_HANDLE;
    if (volume < 0 || volume > 100) return ERR_PARAM;
    handles[h].volume = volume;
    return 0;
}
