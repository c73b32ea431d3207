/*
 * Stand-in for the Windows HTTP Server API (httpapi.dll) calls Core.NET's HttpApi makes (Windows
 * and its http.sys are the host of Core.NET; this lets its own code run here). It keeps a table of
 * SSL certificate bindings (HttpServiceConfigSSLCertInfo) keyed by IPv4 address and port, for the
 * life of the process, laid out as HttpApi's structs marshal them on 64-bit: set, exact query
 * (first the needed length, then the record with its pointers into the caller's buffer) and
 * delete. Built with gcc as libhttpapi.dll.so, the name .NET looks up here for "httpapi.dll".
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define HTTP_SERVICE_CONFIG_SSL_CERT_INFO 1
#define HTTP_SERVICE_CONFIG_QUERY_EXACT 0

typedef struct
{
    int16_t family;
    uint16_t port;
    uint8_t addr[4];
    uint8_t zero[8];
} SockaddrIn;

typedef struct
{
    int32_t hashLength;
    uint8_t *hash;
    uint8_t appId[16];
    uint16_t *certStoreName;
    uint32_t defaultCertCheckMode;
    int32_t defaultRevocationFreshnessTime;
    int32_t defaultRevocationUrlRetrievalTimeout;
    uint16_t *defaultSslCtlIdentifier;
    uint16_t *defaultSslCtlStoreName;
    uint32_t defaultFlags;
} SslParam;

typedef struct
{
    SockaddrIn *ipPort;
    SslParam param;
} SslSet;

typedef struct
{
    int32_t queryDesc;
    SockaddrIn *ipPort;
    uint32_t token;
} SslQuery;

typedef struct Binding
{
    SockaddrIn key;
    SslParam param; /* the pointers here point to copies the binding owns */
    struct Binding *next;
} Binding;

static Binding *bindings;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { uint16_t major, minor; } HttpApiVersion;

unsigned HttpInitialize(HttpApiVersion version, unsigned flags, void *reserved)
{
    (void)flags; (void)reserved;
    return version.major == 1 || version.major == 2 ? 0 : ERROR_INVALID_PARAMETER;
}

unsigned HttpTerminate(unsigned flags, void *reserved)
{
    (void)flags; (void)reserved;
    return 0;
}

static Binding **Find(const SockaddrIn *key)
{
    Binding **b = &bindings;
    while (*b && !((*b)->key.port == key->port && memcmp((*b)->key.addr, key->addr, 4) == 0))
        b = &(*b)->next;
    return b;
}

static size_t WideBytes(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return s ? (n + 1) * 2 : 0;
}

/* Copies a block into place (a fresh allocation when dest is NULL) and returns the copy. */
static void *Copy(uint8_t **dest, const void *src, size_t size)
{
    if (!src || !size)
        return NULL;
    void *p = *dest ? *dest : malloc(size);
    memcpy(p, src, size);
    if (*dest)
        *dest += size;
    return p;
}

/* Fills `out` with a copy of `in` whose buffers lie at *dest onward (or in fresh allocations). */
static void CopyParam(SslParam *out, const SslParam *in, uint8_t **dest)
{
    *out = *in;
    out->hash = Copy(dest, in->hash, (size_t)in->hashLength);
    out->certStoreName = Copy(dest, in->certStoreName, WideBytes(in->certStoreName));
    out->defaultSslCtlIdentifier = Copy(dest, in->defaultSslCtlIdentifier, WideBytes(in->defaultSslCtlIdentifier));
    out->defaultSslCtlStoreName = Copy(dest, in->defaultSslCtlStoreName, WideBytes(in->defaultSslCtlStoreName));
}

static void FreeBinding(Binding *b)
{
    free(b->param.hash);
    free(b->param.certStoreName);
    free(b->param.defaultSslCtlIdentifier);
    free(b->param.defaultSslCtlStoreName);
    free(b);
}

unsigned HttpSetServiceConfiguration(void *service, int configId, void *configInformation, int length, void *overlapped)
{
    (void)service; (void)overlapped;
    const SslSet *set = configInformation;
    if (configId != HTTP_SERVICE_CONFIG_SSL_CERT_INFO || !set || length < (int)sizeof(SslSet) || !set->ipPort || set->param.hashLength < 0)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    Binding **slot = Find(set->ipPort);
    unsigned result = ERROR_ALREADY_EXISTS;
    if (!*slot)
    {
        Binding *b = calloc(1, sizeof(Binding));
        uint8_t *none = NULL;
        b->key = *set->ipPort;
        CopyParam(&b->param, &set->param, &none);
        *slot = b;
        result = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned HttpQueryServiceConfiguration(void *service, int configId, void *inputConfigInfo, int inputLength,
                                       void *outputConfigInfo, int outputLength, int *returnLength, void *overlapped)
{
    (void)service; (void)overlapped;
    const SslQuery *query = inputConfigInfo;
    if (configId != HTTP_SERVICE_CONFIG_SSL_CERT_INFO || !query || inputLength < (int)sizeof(SslQuery)
        || query->queryDesc != HTTP_SERVICE_CONFIG_QUERY_EXACT || !query->ipPort)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    Binding *b = *Find(query->ipPort);
    unsigned result = ERROR_FILE_NOT_FOUND;
    if (b)
    {
        const SslParam *p = &b->param;
        size_t needed = sizeof(SslSet) + sizeof(SockaddrIn) + (size_t)p->hashLength + WideBytes(p->certStoreName)
                        + WideBytes(p->defaultSslCtlIdentifier) + WideBytes(p->defaultSslCtlStoreName);
        if (returnLength)
            *returnLength = (int)needed;
        result = ERROR_INSUFFICIENT_BUFFER;
        if (outputConfigInfo && outputLength >= (int)needed)
        {
            SslSet *out = outputConfigInfo;
            uint8_t *dest = (uint8_t *)(out + 1);
            out->ipPort = Copy(&dest, &b->key, sizeof(SockaddrIn));
            CopyParam(&out->param, p, &dest);
            result = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

unsigned HttpDeleteServiceConfiguration(void *service, int configId, void *configInformation, int length, void *overlapped)
{
    (void)service; (void)overlapped;
    const SslSet *set = configInformation;
    if (configId != HTTP_SERVICE_CONFIG_SSL_CERT_INFO || !set || length < (int)sizeof(SslSet) || !set->ipPort)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    Binding **slot = Find(set->ipPort);
    Binding *b = *slot;
    if (b)
    {
        *slot = b->next;
        FreeBinding(b);
    }
    pthread_mutex_unlock(&lock);
    return b ? 0 : ERROR_FILE_NOT_FOUND;
}
