/* Stand-in for the share functions of Netapi32.dll (the Windows share API, not here).
 * The shares of this machine are the lines "name<TAB>path" of the file that the environment
 * variable NETAPI_SHARES names. As on Windows, share names match without regard to case and
 * NetShareAdd refuses a folder that does not exist. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "wstr.h"

#define NERR_Success 0
#define ERROR_INVALID_LEVEL 124
#define NERR_NetNotStarted 2102
#define NERR_UnknownDevDir 2116
#define NERR_DuplicateShare 2118
#define NERR_NetNameNotFound 2310

/* SHARE_INFO_502; levels 2 and 502 share its first eight fields. */
typedef struct {
    uint16_t *netname;
    uint32_t type;
    uint16_t *remark;
    int32_t permissions, max_uses, current_uses;
    uint16_t *path;
    uint16_t *passwd;
    int32_t reserved;
    void *security_descriptor;
} SHARE_INFO_502;

/* Looks the share up; on success its path is in path. */
static int find_share(const char *name, char *path, size_t size)
{
    const char *list = getenv("NETAPI_SHARES");
    char line[4400];
    FILE *f;
    int found = 0;
    if (!list || !(f = fopen(list, "r")))
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t');
        if (!tab)
            continue;
        *tab++ = 0;
        tab[strcspn(tab, "\r\n")] = 0;
        if (strcasecmp(line, name) == 0) {
            snprintf(path, size, "%s", tab);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

int32_t NetShareGetInfo(const uint16_t *servername, const uint16_t *netname, int32_t level, void **bufptr)
{
    char name[256], path[4096];
    (void)servername;
    if (level != 2 && level != 502)
        return ERROR_INVALID_LEVEL;
    wstr_to_utf8(netname, name, sizeof name);
    if (!find_share(name, path, sizeof path))
        return NERR_NetNameNotFound;
    size_t nlen = strlen(name) + 1, plen = strlen(path) + 1;
    SHARE_INFO_502 *info = calloc(1, sizeof *info + 2 * (nlen + plen));
    info->netname = (uint16_t *)(info + 1);
    info->path = info->netname + nlen;
    utf8_to_wstr(name, info->netname, nlen);
    utf8_to_wstr(path, info->path, plen);
    info->max_uses = -1;
    *bufptr = info;
    return NERR_Success;
}

uint32_t NetShareAdd(const uint16_t *servername, int32_t level, const SHARE_INFO_502 *buf, uint32_t *parm_err)
{
    const char *list = getenv("NETAPI_SHARES");
    char name[256], path[4096], known[4096];
    struct stat st;
    FILE *f;
    (void)servername;
    *parm_err = 0;
    if (level != 2 && level != 502)
        return ERROR_INVALID_LEVEL;
    wstr_to_utf8(buf->netname, name, sizeof name);
    wstr_to_utf8(buf->path, path, sizeof path);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return NERR_UnknownDevDir;
    if (find_share(name, known, sizeof known))
        return NERR_DuplicateShare;
    if (!list || !(f = fopen(list, "a")))
        return NERR_NetNotStarted;
    fprintf(f, "%s\t%s\n", name, path);
    fclose(f);
    return NERR_Success;
}

int32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
