/* Stand-in for the Windows API functions the product P/Invokes (kernel32 SetErrorMode, shlwapi
 * IsOS, advapi32 ConvertStringSidToSid and LookupAccountSid). Mono maps those DLLs here with the
 * dllmap in PluginHelper.dll.config. Answers come from the machine description named by
 * WINDOWS_MACHINE: wmi/root.cimv2.json (Win32_OperatingSystem.ProductType; the SID, Name and Domain
 * of accounts). Strings are UTF-8 (Mono's CharSet.Auto on Unix); errors are set in errno, which
 * Mono reads for Marshal.GetLastWin32Error. */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_SID 1337
#define ERROR_NONE_MAPPED 1332
#define OS_ANYSERVER 29

static int error_mode;

int SetErrorMode(int mode)
{
    int old = error_mode;
    error_mode = mode;
    return old;
}

/* The text of wmi/root.cimv2.json (file name compared ignoring case), or NULL. */
static char *read_cimv2(void)
{
    const char *root = getenv("WINDOWS_MACHINE");
    char dir[4096], path[4096 + 256];
    struct dirent *e;
    DIR *d;
    char *text = NULL;
    if (!root) return NULL;
    snprintf(dir, sizeof dir, "%s/wmi", root);
    if (!(d = opendir(dir))) return NULL;
    while ((e = readdir(d)))
        if (strcasecmp(e->d_name, "root.cimv2.json") == 0) {
            FILE *f;
            long n;
            snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
            if ((f = fopen(path, "rb"))) {
                fseek(f, 0, SEEK_END);
                n = ftell(f);
                rewind(f);
                text = calloc(1, n + 1);
                if (fread(text, 1, n, f) != (size_t)n) text[0] = 0;
                fclose(f);
            }
            break;
        }
    closedir(d);
    return text;
}

/* The value of "name" inside the JSON object [from, to): a string (copied to out) or a number. */
static int json_value(const char *from, const char *to, const char *name, char *out, size_t size)
{
    char key[128];
    const char *p = from;
    size_t n = 0;
    snprintf(key, sizeof key, "\"%s\"", name);
    while ((p = strstr(p, key)) && p < to) {
        const char *q = p + strlen(key);
        while (isspace((unsigned char)*q)) q++;
        if (*q != ':') { p = q; continue; }
        for (q++; isspace((unsigned char)*q); q++) ;
        if (*q == '"')
            for (q++; *q && *q != '"' && n + 1 < size; q++) {
                if (*q == '\\') q++;
                out[n++] = *q;
            }
        else
            while (*q && (isalnum((unsigned char)*q) || *q == '-') && n + 1 < size) out[n++] = *q++;
        out[n] = 0;
        return 1;
    }
    return 0;
}

/* Bound by ordinal 437 in shlwapi; only OS_ANYSERVER is answered: ProductType 2 or 3. */
int IsOS(int os)
{
    char *text = read_cimv2(), value[32];
    const char *cls = text ? strstr(text, "\"Win32_OperatingSystem\"") : NULL;
    int server = cls && json_value(cls, text + strlen(text), "ProductType", value, sizeof value)
        && (atoi(value) == 2 || atoi(value) == 3);
    free(text);
    return os == OS_ANYSERVER && server;
}

/* "S-1-5-21-...": revision, count, 48-bit authority (big endian), sub-authorities (little endian). */
int ConvertStringSidToSid(const char *text, uint8_t **sid)
{
    uint32_t subs[15];
    uint64_t authority;
    int count = 0, i;
    char *end;
    if (!text || strncasecmp(text, "S-1-", 4) != 0) { errno = ERROR_INVALID_SID; return 0; }
    authority = strtoull(text + 4, &end, 10);
    while (*end == '-' && count < 15) subs[count++] = (uint32_t)strtoul(end + 1, &end, 10);
    if (*end) { errno = ERROR_INVALID_SID; return 0; }
    *sid = malloc(8 + 4 * count); /* freed by the caller (Marshal.FreeHGlobal) */
    (*sid)[0] = 1;
    (*sid)[1] = (uint8_t)count;
    for (i = 0; i < 6; i++) (*sid)[2 + i] = (uint8_t)(authority >> (8 * (5 - i)));
    memcpy(*sid + 8, subs, 4 * count);
    return 1;
}

static void sid_to_text(const uint8_t *sid, char *out, size_t size)
{
    uint64_t authority = 0;
    uint32_t sub;
    int i;
    size_t n;
    for (i = 0; i < 6; i++) authority = authority << 8 | sid[2 + i];
    n = snprintf(out, size, "S-%u-%llu", sid[0], (unsigned long long)authority);
    for (i = 0; i < sid[1] && n < size; i++) {
        memcpy(&sub, sid + 8 + 4 * i, 4);
        n += snprintf(out + n, size - n, "-%u", sub);
    }
}

/* The account (an instance with a "Name") whose "SID" is the given one, from any class of root\cimv2
 * (Win32_UserProfile has no name and is passed over); the sizes include the
 * terminating zero. SidTypeUser (1) for accounts, SidTypeWellKnownGroup (5) otherwise. */
int LookupAccountSid(const char *system, const uint8_t *sid, char *name, int *cbName,
                     char *domain, int *cbDomain, int *use)
{
    char text_sid[256], value[300], account[256] = "", dom[256] = "";
    char *text = read_cimv2(), *p = text;
    int found = 0;
    sid_to_text(sid, text_sid, sizeof text_sid);
    while (p && (p = strstr(p, "\"SID\""))) {
        char *start = p, *stop = strchr(p, '}');
        while (start > text && *start != '{') start--;
        if (stop && json_value(start, stop, "SID", value, sizeof value) && strcasecmp(value, text_sid) == 0
            && json_value(start, stop, "Name", account, sizeof account) && account[0]) {
            json_value(start, stop, "Domain", dom, sizeof dom);
            *use = strstr(start, "\"LocalAccount\"") && strstr(start, "\"LocalAccount\"") < stop ? 1 : 5;
            found = 1;
            break;
        }
        p += 5;
    }
    free(text);
    if (!found) { errno = ERROR_NONE_MAPPED; return 0; }
    if (*cbName <= (int)strlen(account) || *cbDomain <= (int)strlen(dom)) {
        *cbName = strlen(account) + 1;
        *cbDomain = strlen(dom) + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(name, account);
    strcpy(domain, dom);
    *cbName = strlen(account);
    *cbDomain = strlen(dom);
    return 1;
}
