/*
 * Stand-in for the one Windows shell function the app calls (shell32.dll SHGetKnownFolderPath),
 * which this machine has no shell for. Built as shell32.dll.so, the name .NET looks for when it
 * loads "shell32.dll" here, and found through LD_LIBRARY_PATH (stubs/start.sh, the tests).
 * It knows the Downloads folder only: XDG_DOWNLOAD_DIR, else $HOME/Downloads, answered as the
 * shell answers, a UTF-16 path in memory that Marshal.FreeCoTaskMem (free() here) releases.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid_t;

static const guid_t downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)

/* UTF-8 to NUL-terminated UTF-16; a path has at most as many UTF-16 units as bytes. */
static uint16_t *utf16(const char *text)
{
    const unsigned char *s = (const unsigned char *)text;
    uint16_t *out = malloc((strlen(text) + 1) * sizeof(uint16_t)), *o = out;
    if (!out) return NULL;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            *o++ = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        *o++ = (uint16_t)c;
    }
    *o = 0;
    return out;
}

int32_t SHGetKnownFolderPath(const guid_t *folder, uint32_t flags, void *token, uint16_t **path)
{
    (void)flags; (void)token;
    *path = NULL;
    if (memcmp(folder, &downloads, sizeof downloads) != 0) return E_INVALIDARG;
    const char *dir = getenv("XDG_DOWNLOAD_DIR");
    char fallback[4096];
    if (!dir || !*dir) {
        const char *home = getenv("HOME");
        snprintf(fallback, sizeof fallback, "%s/Downloads", home ? home : "");
        dir = fallback;
    }
    return (*path = utf16(dir)) ? 0 : E_OUTOFMEMORY;
}
