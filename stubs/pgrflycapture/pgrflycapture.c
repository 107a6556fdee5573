/*
 * Stand-in for pgrflycapture.dll, Point Grey's FlyCapture SDK, together with the camera it drives.
 * Only the functions that 001_Seldario/src/PGRFlyCaptureCamera.cs calls are here, with parameters
 * and structs as .NET marshals that file's declarations (int context handles, int property values
 * as Windows' 32-bit long, a 64-bit reserved image field, 4-byte BOOL, 1-byte chars for the
 * ByValTStr model string).
 *
 * One black-and-white DragonFly is always attached as camera 0. Each grab waits for the next frame
 * at the started frame rate and returns an 8-bit mono frame of the video mode's size: the binary
 * PGM (P5) named by the environment variable FLYCAPTURE_FRAME, read again at every grab and
 * cropped or padded with black; a black frame if it is unset or cannot be read.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <errno.h>

enum { FC_OK = 0, FC_INVALID_ARGUMENT = 2, FC_INVALID_CONTEXT = 3, FC_MEMORY_ALLOC_ERROR = 12,
       FC_NOT_INITIALIZED = 14, FC_NOT_STARTED = 15, FC_INVALID_MODE = 18 };
enum { FC_BLACK_AND_WHITE = 0, FC_DRAGONFLY = 1, FC_MONO8 = 0x1, FC_NUM_PROPERTIES = 18 };

typedef struct {
    int SerialNumber, CameraType, CameraModel;
    char pszModelString[512];
} FlyCaptureInfo;

typedef struct {
    int iRows, iCols, iRowInc, videoMode;
    unsigned int ulSeconds, ulMicroSeconds, ulCycleSeconds, ulCycleCount, ulCycleOffset;
    unsigned char *pData;
    int bStippled;
    int pixelFormat;
    long long ulReserved;
} FlyCaptureImage;

typedef struct {
    int used, initialized, started, mode, rows, cols;
    long long period_ns, next_ns;
    unsigned char *buf;
    size_t bufsize;
    long long prop[FC_NUM_PROPERTIES][2];
    int propAuto[FC_NUM_PROPERTIES];
} Context;

#define MAX_CONTEXTS 16
static Context contexts[MAX_CONTEXTS]; /* handle = index + 1 */

static Context *get(int h)
{
    return h >= 1 && h <= MAX_CONTEXTS && contexts[h - 1].used ? &contexts[h - 1] : NULL;
}

static long long now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000000LL + t.tv_nsec;
}

int flycaptureCreateContext(int *pContext)
{
    if (!pContext) return FC_INVALID_ARGUMENT;
    for (int i = 0; i < MAX_CONTEXTS; i++)
        if (!contexts[i].used) {
            memset(&contexts[i], 0, sizeof(Context));
            contexts[i].used = 1;
            *pContext = i + 1;
            return FC_OK;
        }
    return FC_MEMORY_ALLOC_ERROR;
}

int flycaptureInitialize(int context, int cameraIndex)
{
    Context *c = get(context);
    if (!c) return FC_INVALID_CONTEXT;
    if (cameraIndex != 0) return FC_INVALID_ARGUMENT;
    c->initialized = 1;
    return FC_OK;
}

int flycaptureGetCameraInformation(int context, FlyCaptureInfo *info)
{
    Context *c = get(context);
    if (!c) return FC_INVALID_CONTEXT;
    if (!c->initialized) return FC_NOT_INITIALIZED;
    if (!info) return FC_INVALID_ARGUMENT;
    memset(info, 0, sizeof *info);
    info->SerialNumber = 5110001;
    info->CameraType = FC_BLACK_AND_WHITE;
    info->CameraModel = FC_DRAGONFLY;
    strcpy(info->pszModelString, "Dragonfly BW (stand-in)");
    return FC_OK;
}

int flycaptureStart(int context, int videoMode, int frameRate)
{
    static const double fps[] = { 1.875, 3.75, 7.5, 15, 30, 50, 60, 120, 240 };
    Context *c = get(context);
    int cols, rows;
    if (!c) return FC_INVALID_CONTEXT;
    if (!c->initialized) return FC_NOT_INITIALIZED;
    switch (videoMode) {
    case 0: cols = 160; rows = 120; break;
    case 1: cols = 320; rows = 240; break;
    case 2: case 3: case 4: case 5: case 6: case 16: cols = 640; rows = 480; break;
    case 7: case 17: case 18: case 19: cols = 800; rows = 600; break;
    case 8: case 9: case 20: case 21: cols = 1024; rows = 768; break;
    case 10: case 22: case 23: case 24: cols = 1280; rows = 960; break;
    case 11: case 50: case 51: case 52: cols = 1600; rows = 1200; break;
    default: return FC_INVALID_MODE;
    }
    if (frameRate == 11) frameRate = 4; /* FLYCAPTURE_FRAMERATE_ANY: 30 per second */
    if (frameRate < 0 || frameRate > 8) return FC_INVALID_ARGUMENT;
    if ((size_t)rows * cols > c->bufsize) {
        unsigned char *b = realloc(c->buf, (size_t)rows * cols);
        if (!b) return FC_MEMORY_ALLOC_ERROR;
        c->buf = b;
        c->bufsize = (size_t)rows * cols;
    }
    c->mode = videoMode;
    c->rows = rows;
    c->cols = cols;
    c->period_ns = (long long)(1e9 / fps[frameRate]);
    c->next_ns = now_ns();
    c->started = 1;
    return FC_OK;
}

/* Reads the next header number of a PGM, skipping whitespace and # comments; -1 on error. */
static int pgm_number(FILE *f)
{
    int ch, n = 0, digits = 0;
    while ((ch = getc(f)) == '#' || ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n')
        if (ch == '#')
            while ((ch = getc(f)) != '\n' && ch != EOF) {}
    for (; ch >= '0' && ch <= '9' && n < 100000; ch = getc(f), digits++)
        n = n * 10 + (ch - '0');
    if (!digits || !(ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n' || ch == '#')) return -1;
    if (ch == '#') ungetc(ch, f);
    return n;
}

/* Copies the PGM at path into c->buf (already zeroed), cropping to the mode's size; 0 on success. */
static int load_pgm(Context *c, const char *path)
{
    FILE *f = fopen(path, "rb");
    int ok = 0, w, h, maxval;
    if (!f) return -1;
    if (getc(f) == 'P' && getc(f) == '5' && (w = pgm_number(f)) > 0 && (h = pgm_number(f)) > 0
        && (maxval = pgm_number(f)) > 0 && maxval <= 255) {
        int cw = w < c->cols ? w : c->cols, ch = h < c->rows ? h : c->rows;
        ok = 1;
        for (int y = 0; ok && y < ch; y++) {
            unsigned char *row = c->buf + (size_t)y * c->cols;
            ok = fread(row, 1, cw, f) == (size_t)cw && (w == cw || fseek(f, w - cw, SEEK_CUR) == 0);
            if (maxval != 255)
                for (int x = 0; x < cw; x++)
                    row[x] = row[x] >= maxval ? 255 : row[x] * 255 / maxval;
        }
    }
    fclose(f);
    return ok ? 0 : -1;
}

int flycaptureGrabImage2(int context, FlyCaptureImage *image)
{
    Context *c = get(context);
    struct timespec t;
    const char *path = getenv("FLYCAPTURE_FRAME");
    long long wait;
    size_t size;
    if (!c) return FC_INVALID_CONTEXT;
    if (!c->started) return FC_NOT_STARTED;
    if (!image) return FC_INVALID_ARGUMENT;

    /* Wait for the next frame; if the caller fell behind, the next one is due now. */
    c->next_ns += c->period_ns;
    wait = c->next_ns - now_ns();
    if (wait < 0) c->next_ns -= wait;
    while (wait > 0) {
        t.tv_sec = wait / 1000000000LL;
        t.tv_nsec = wait % 1000000000LL;
        if (nanosleep(&t, NULL) == 0 || errno != EINTR) break;
        wait = c->next_ns - now_ns();
    }

    size = (size_t)c->rows * c->cols;
    memset(c->buf, 0, size);
    if (path && *path && load_pgm(c, path) != 0)
        memset(c->buf, 0, size);

    clock_gettime(CLOCK_REALTIME, &t);
    memset(image, 0, sizeof *image);
    image->iRows = c->rows;
    image->iCols = c->cols;
    image->iRowInc = c->cols;
    image->videoMode = c->mode;
    image->ulSeconds = (unsigned int)t.tv_sec;
    image->ulMicroSeconds = (unsigned int)(t.tv_nsec / 1000);
    image->pData = c->buf;
    image->pixelFormat = FC_MONO8;
    return FC_OK;
}

int flycaptureStop(int context)
{
    Context *c = get(context);
    if (!c) return FC_INVALID_CONTEXT;
    c->started = 0;
    return FC_OK;
}

int flycaptureDestroyContext(int context)
{
    Context *c = get(context);
    if (!c) return FC_INVALID_CONTEXT;
    free(c->buf);
    memset(c, 0, sizeof *c);
    return FC_OK;
}

int flycaptureSetCameraProperty(int context, int property, int valueA, int valueB, int bAuto)
{
    Context *c = get(context);
    if (!c) return FC_INVALID_CONTEXT;
    if (property < 0 || property >= FC_NUM_PROPERTIES) return FC_INVALID_ARGUMENT;
    c->prop[property][0] = valueA;
    c->prop[property][1] = valueB;
    c->propAuto[property] = bAuto;
    return FC_OK;
}
