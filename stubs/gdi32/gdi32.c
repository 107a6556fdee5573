/*
 * Stand-in for Windows' gdi32.dll: only CreateDIBSection, as 001_Seldario/src/PGRFlyCaptureCamera.cs
 * declares it (int handles, BITMAPINFO passed by reference, the bits pointer returned through
 * ppvBits). It hands out zeroed memory of the header's image size and a non-zero handle; the
 * device context, usage, section and offset are ignored, and nothing is ever freed.
 */
#include <stdlib.h>

typedef struct {
    int biSize, biWidth, biHeight;
    short biPlanes, biBitCount;
    int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

typedef struct {
    BITMAPINFOHEADER bmiHeader;
    unsigned char bmiColors[4];
} BITMAPINFO;

int CreateDIBSection(int *hdc, const BITMAPINFO *pbmi, int usage, unsigned char **ppvBits, int hSection, int offset)
{
    static int lastHandle;
    long long size;
    unsigned char *bits;
    (void)hdc; (void)usage; (void)hSection; (void)offset;
    if (ppvBits) *ppvBits = NULL;
    if (!pbmi || !ppvBits) return 0;
    size = pbmi->bmiHeader.biSizeImage;
    if (size <= 0) /* allowed for uncompressed bitmaps: rows padded to 4 bytes */
        size = ((long long)pbmi->bmiHeader.biWidth * pbmi->bmiHeader.biBitCount + 31) / 32 * 4
               * llabs(pbmi->bmiHeader.biHeight);
    if (size <= 0 || !(bits = calloc((size_t)size, 1))) return 0;
    *ppvBits = bits;
    return ++lastHandle;
}
