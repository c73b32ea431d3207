/*
 * Stand-in for the Windows user32 call Core.NET's ResourceLibrary makes (Windows is the host of
 * Core.NET; this lets its own code run here). LoadStringW with nBufferMax 0 finds string `id` in
 * the RT_STRING table of a module loaded by the kernel32 stand-in (block id/16 + 1, entry id % 16)
 * and gives a pointer to it and its length as this runtime reads them back: UTF-8 bytes, since
 * Marshal.PtrToStringAuto reads UTF-8 here. 0 when the string is missing or empty. Built with gcc
 * as libuser32.so, linked to libkernel32.so.
 */
#include <stdint.h>
#include <stdlib.h>

void *FindResource(void *hModule, const char *name, uintptr_t type);
void *LoadResource(void *hModule, void *hResInfo);
void *LockResource(void *hResData);
int SizeofResource(void *hModule, void *hResInfo);

/* The converted strings stay valid for the next RECENT calls, as long as a caller needs to copy one. */
#define RECENT 64
static char *recent[RECENT];
static unsigned next;

int LoadStringW(void *hInstance, unsigned id, char **buffer, int bufferMax)
{
    *buffer = NULL;
    if (bufferMax != 0)
        return 0;
    void *res = FindResource(hInstance, (const char *)(uintptr_t)((id >> 4) + 1), 6 /* RT_STRING */);
    const uint8_t *p = LockResource(LoadResource(hInstance, res));
    int size = SizeofResource(hInstance, res);
    if (!p)
        return 0;

    /* Each block holds 16 strings, each a 16-bit length followed by that many UTF-16 units. */
    int pos = 0;
    for (unsigned i = 0; i < (id & 15) && pos + 2 <= size; i++)
        pos += 2 + 2 * (p[pos] | p[pos + 1] << 8);
    if (pos + 2 > size)
        return 0;
    int len = p[pos] | p[pos + 1] << 8;
    const uint8_t *units = p + pos + 2;
    if (len == 0 || pos + 2 + 2 * len > size)
        return 0;

    char *utf8 = malloc((size_t)len * 3 + 1);
    int n = 0;
    for (int i = 0; i < len; i++)
    {
        uint32_t c = units[2 * i] | units[2 * i + 1] << 8;
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len)
        {
            uint32_t low = units[2 * i + 2] | units[2 * i + 3] << 8;
            c = 0x10000 + ((c - 0xD800) << 10) + (low - 0xDC00);
            i++;
        }
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;

    unsigned slot = __atomic_fetch_add(&next, 1, __ATOMIC_RELAXED) % RECENT;
    free(__atomic_exchange_n(&recent[slot], utf8, __ATOMIC_ACQ_REL));
    *buffer = utf8;
    return n;
}
