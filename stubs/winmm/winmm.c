/* Stand-in for Windows' winmm.dll MCI string interface (mciSendString), built as a native
 * library named winmm.dll so that a DllImport("winmm.dll") loads it unchanged. Not a sound device:
 * it reads each WAV's header for its length and keeps the play state by the clock; nothing is heard.
 * Commands: open "<path>" type waveaudio alias A, play A from 0, stop A, close A, status A mode.
 * Each command it carries out is printed on standard error, one line. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296
#define MAX_DEVICES 16

struct device {
    char alias[64];
    double length;   /* seconds of sound */
    double started;  /* clock at "play", or < 0 when stopped */
};

static struct device devices[MAX_DEVICES];

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static struct device *find(const char *alias)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].alias[0] && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

static unsigned le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24; }

/* The length of a RIFF/WAVE file from its fmt chunk's byte rate and its data chunk's size;
 * 0 on success, else an MCI error code. */
static int wav_length(const char *path, double *seconds)
{
    FILE *f = fopen(path, "rb");
    if (!f) return MCIERR_FILE_NOT_FOUND;
    unsigned char head[12], chunk[8], fmt[16];
    unsigned byte_rate = 0;
    int rc = MCIERR_INVALID_FILE;
    if (fread(head, 1, 12, f) == 12 && memcmp(head, "RIFF", 4) == 0 && memcmp(head + 8, "WAVE", 4) == 0) {
        while (fread(chunk, 1, 8, f) == 8) {
            unsigned size = le32(chunk + 4);
            if (memcmp(chunk, "fmt ", 4) == 0 && size >= 16) {
                if (fread(fmt, 1, 16, f) != 16) break;
                byte_rate = le32(fmt + 8);
                size -= 16;
            } else if (memcmp(chunk, "data", 4) == 0) {
                if (byte_rate > 0) { *seconds = (double)size / byte_rate; rc = 0; }
                break;
            }
            if (fseek(f, size + (size & 1), SEEK_CUR) != 0) break;
        }
    }
    fclose(f);
    return rc;
}

static int run(const char *cmd, char *ret, int ret_len)
{
    char verb[16] = "", alias[64] = "", path[1024] = "";
    if (sscanf(cmd, "%15s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;

    if (strcmp(verb, "open") == 0) {
        if (sscanf(cmd, "open \"%1023[^\"]\" type waveaudio alias %63s", path, alias) != 2) return MCIERR_MISSING_PARAMETER;
        if (find(alias)) return MCIERR_DUPLICATE_ALIAS;
        double length = 0;
        int rc = wav_length(path, &length);
        if (rc) return rc;
        for (int i = 0; i < MAX_DEVICES; i++)
            if (!devices[i].alias[0]) {
                strcpy(devices[i].alias, alias);
                devices[i].length = length;
                devices[i].started = -1;
                return 0;
            }
        return MCIERR_INVALID_DEVICE_NAME;
    }

    if (sscanf(cmd, "%*s %63s", alias) != 1) return MCIERR_MISSING_PARAMETER;
    struct device *d = find(alias);
    if (strcmp(verb, "play") != 0 && strcmp(verb, "stop") != 0 && strcmp(verb, "close") != 0 && strcmp(verb, "status") != 0)
        return MCIERR_UNRECOGNIZED_COMMAND;
    if (!d) return MCIERR_INVALID_DEVICE_NAME;

    if (strcmp(verb, "play") == 0) d->started = now();
    else if (strcmp(verb, "stop") == 0) d->started = -1;
    else if (strcmp(verb, "close") == 0) memset(d, 0, sizeof *d);
    else {
        char what[16] = "";
        if (sscanf(cmd, "%*s %*s %15s", what) != 1 || strcmp(what, "mode") != 0) return MCIERR_MISSING_PARAMETER;
        const char *mode = d->started >= 0 && now() - d->started < d->length ? "playing" : "stopped";
        if (ret && ret_len > 0) snprintf(ret, ret_len, "%s", mode);
    }
    return 0;
}

int mciSendString(const char *cmd, char *ret, int ret_len, void *callback)
{
    (void)callback;
    if (ret && ret_len > 0) ret[0] = 0;
    int rc = cmd ? run(cmd, ret, ret_len) : MCIERR_UNRECOGNIZED_COMMAND;
    fprintf(stderr, "[winmm] %s -> %d%s%s\n", cmd ? cmd : "(null)", rc, ret && ret[0] ? " " : "", ret && ret[0] ? ret : "");
    return rc;
}
