/* Stand-in helper: converts the UTF-16 strings that the program's P/Invoke declarations pass
 * (LPWStr) to and from the UTF-8 paths of this machine. Characters above U+FFFF are not used. */
#include <stdint.h>
#include <stddef.h>

static inline void wstr_to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        uint16_t c = *w;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Writes at most size UTF-16 units, the terminating zero included; returns the count written
 * without it. */
static inline size_t utf8_to_wstr(const char *s, uint16_t *out, size_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 1 < size) {
        if (*p < 0x80) {
            out[n++] = *p++;
        } else if ((*p & 0xE0) == 0xC0 && p[1]) {
            out[n++] = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F));
            p += 2;
        } else if (p[1] && p[2]) {
            out[n++] = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F));
            p += 3;
        } else {
            break;
        }
    }
    out[n] = 0;
    return n;
}

/* A path as Windows code writes it, with backslashes, as a path of this machine. */
static inline void local_path(const uint16_t *w, char *out, size_t size)
{
    wstr_to_utf8(w, out, size);
    for (char *c = out; *c; c++)
        if (*c == '\\')
            *c = '/';
}
