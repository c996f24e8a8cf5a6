/*
 * Stand-in for Windows' mpr.dll (network share connections), built with gcc into libmpr.so beside the assemblies
 * on non-Windows builds, where Mono loads it for [DllImport("mpr.dll")].
 * WNetAddConnection2W "connects" a share \\host\share when the folder /host/share exists (the folder MONO_IOMAP=all
 * reaches for that UNC path) and otherwise answers ERROR_BAD_NET_NAME; WNetCancelConnection2W always succeeds.
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67

typedef struct
{
    uint32_t dwScope;
    uint32_t dwType;
    uint32_t dwDisplayType;
    uint32_t dwUsage;
    const uint16_t *lpLocalName;
    const uint16_t *lpRemoteName;
    const uint16_t *lpComment;
    const uint16_t *lpProvider;
} NETRESOURCEW;

/* UTF-16 to UTF-8, with every backslash turned into a slash and a leading \\ into a single /. */
static char *unc_to_path(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    size_t i = 0;
    if (n >= 2 && w[0] == '\\' && w[1] == '\\') i = 1;
    for (; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

uint32_t WNetAddConnection2W(NETRESOURCEW *resource, const uint16_t *password, const uint16_t *user, uint32_t flags)
{
    (void)password; (void)user; (void)flags;
    if (resource == NULL || resource->lpRemoteName == NULL) return ERROR_BAD_NET_NAME;
    char *path = unc_to_path(resource->lpRemoteName);
    struct stat st;
    int found = stat(path, &st) == 0 && S_ISDIR(st.st_mode);
    free(path);
    return found ? NO_ERROR : ERROR_BAD_NET_NAME;
}

uint32_t WNetCancelConnection2W(const uint16_t *name, uint32_t flags, int32_t force)
{
    (void)name; (void)flags; (void)force;
    return NO_ERROR;
}
