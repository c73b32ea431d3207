/*
 * Stand-in for the Windows kernel32 calls Core.NET's ResourceLibrary makes (Windows is the host of
 * Core.NET; this lets its own code run here). LoadLibraryEx loads a PE file (PE32 or PE32+) as a
 * data file, FindResource walks its resource directory (type, then name or id, then the first
 * language), LoadResource/LockResource/SizeofResource give the resource's bytes and size, and
 * FreeLibrary releases the file. Built with gcc as libkernel32.so, the name .NET looks up here.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint8_t *data;
    size_t size;
    uint32_t rsrcOffset; /* file offset of the root resource directory */
    uint32_t rsrcRva;
    uint16_t sectionCount;
    uint32_t sectionTable; /* file offset of the first section header */
} Module;

static uint16_t Read16(const Module *m, size_t off) { return off + 2 <= m->size ? (uint16_t)(m->data[off] | m->data[off + 1] << 8) : 0; }
static uint32_t Read32(const Module *m, size_t off) { return off + 4 <= m->size ? (uint32_t)Read16(m, off) | (uint32_t)Read16(m, off + 2) << 16 : 0; }

/* Maps an RVA to a file offset through the section table; 0 when no section holds it. */
static uint32_t RvaToOffset(const Module *m, uint32_t rva)
{
    for (uint16_t i = 0; i < m->sectionCount; i++)
    {
        size_t sh = m->sectionTable + (size_t)i * 40;
        uint32_t va = Read32(m, sh + 12), rawSize = Read32(m, sh + 16), rawPtr = Read32(m, sh + 20);
        uint32_t virtSize = Read32(m, sh + 8);
        uint32_t span = virtSize > rawSize ? virtSize : rawSize;
        if (rva >= va && rva < va + span)
            return rva - va + rawPtr;
    }
    return 0;
}

void *LoadLibraryEx(const char *fileName, void *hFile, int flags)
{
    (void)hFile; (void)flags;
    FILE *f = fileName ? fopen(fileName, "rb") : NULL;
    if (!f)
        return NULL;
    Module *m = calloc(1, sizeof(Module));
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    m->data = len > 0 ? malloc((size_t)len) : NULL;
    m->size = m->data && fread(m->data, 1, (size_t)len, f) == (size_t)len ? (size_t)len : 0;
    fclose(f);

    uint32_t pe = Read32(m, 0x3c);
    if (m->size < 0x40 || memcmp(m->data, "MZ", 2) != 0 || pe + 24 > m->size || memcmp(m->data + pe, "PE\0\0", 4) != 0)
        goto fail;
    uint16_t optSize = Read16(m, pe + 20);
    size_t opt = pe + 24;
    uint16_t magic = Read16(m, opt);
    size_t dataDirs = magic == 0x10b ? opt + 96 : magic == 0x20b ? opt + 112 : 0;
    if (!dataDirs)
        goto fail;
    m->sectionCount = Read16(m, pe + 6);
    m->sectionTable = (uint32_t)(opt + optSize);
    m->rsrcRva = Read32(m, dataDirs + 2 * 8);
    m->rsrcOffset = m->rsrcRva ? RvaToOffset(m, m->rsrcRva) : 0;
    return m;

fail:
    free(m->data);
    free(m);
    return NULL;
}

int FreeLibrary(void *hModule)
{
    Module *m = hModule;
    if (!m)
        return 0;
    free(m->data);
    free(m);
    return 1;
}

/* Compares a UTF-8 name with a length-prefixed UTF-16 directory name, ignoring ASCII case. */
static int NameEquals(const Module *m, uint32_t nameOffset, const char *name)
{
    uint16_t len = Read16(m, nameOffset);
    const unsigned char *p = (const unsigned char *)name;
    for (uint16_t i = 0; i < len; i++)
    {
        uint32_t c = *p++;
        if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        uint32_t w = Read16(m, nameOffset + 2 + 2u * i);
        if (c >= 'a' && c <= 'z') c -= 32;
        if (w >= 'a' && w <= 'z') w -= 32;
        if (c == 0 || c != w)
            return 0;
    }
    return *p == 0;
}

/*
 * Finds the entry of one directory level that matches an integer id (key below 0x10000) or a
 * name ("#123" counts as id 123); any entry when key is NULL. Returns its OffsetToData field.
 */
static uint32_t FindEntry(const Module *m, uint32_t dirOffset, const char *key, int any)
{
    uintptr_t id = (uintptr_t)key;
    if (!any && id >= 0x10000 && key[0] == '#')
        id = (uintptr_t)strtoul(key + 1, NULL, 10);
    uint16_t named = Read16(m, dirOffset + 12), ids = Read16(m, dirOffset + 14);
    for (uint32_t i = 0; i < (uint32_t)named + ids; i++)
    {
        size_t e = dirOffset + 16 + (size_t)i * 8;
        uint32_t name = Read32(m, e), target = Read32(m, e + 4);
        int match = any
            || (id < 0x10000 && !(name & 0x80000000u) && name == id)
            || (id >= 0x10000 && (name & 0x80000000u) && NameEquals(m, m->rsrcOffset + (name & 0x7fffffffu), key));
        if (match)
            return target;
    }
    return 0;
}

void *FindResource(void *hModule, const char *name, uintptr_t type)
{
    Module *m = hModule;
    if (!m || !m->rsrcOffset)
        return NULL;
    const char *keys[2] = { (const char *)(type & 0xffffffffu), name };
    uint32_t dir = m->rsrcOffset;
    for (int level = 0; level < 3; level++)
    {
        uint32_t target = FindEntry(m, dir, level < 2 ? keys[level] : NULL, level == 2);
        if (!target || ((target & 0x80000000u) != 0) != (level < 2))
            return NULL;
        dir = m->rsrcOffset + (target & 0x7fffffffu);
    }
    return dir + 16 <= m->size ? m->data + dir : NULL; /* the IMAGE_RESOURCE_DATA_ENTRY */
}

void *LoadResource(void *hModule, void *hResInfo)
{
    Module *m = hModule;
    if (!m || !hResInfo)
        return NULL;
    uint32_t entry = (uint32_t)((uint8_t *)hResInfo - m->data);
    uint32_t offset = RvaToOffset(m, Read32(m, entry));
    uint32_t size = Read32(m, entry + 4);
    return offset && (size_t)offset + size <= m->size ? m->data + offset : NULL;
}

void *LockResource(void *hResData)
{
    return hResData;
}

int SizeofResource(void *hModule, void *hResInfo)
{
    Module *m = hModule;
    return m && hResInfo ? (int)Read32(m, (size_t)((uint8_t *)hResInfo - m->data) + 4) : 0;
}
