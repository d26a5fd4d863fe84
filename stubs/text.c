/* Stand-in for running on Linux: UTF-16 <-> UTF-8 conversion for the Windows DLL
   stand-ins (see text.h). Malformed input becomes U+FFFD rather than being dropped. */
#include "text.h"

size_t u16len(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* Reads one code point from UTF-16, advancing *s. */
static uint32_t next16(const uint16_t **s)
{
    uint32_t c = *(*s)++;
    if (c >= 0xD800 && c < 0xDC00 && **s >= 0xDC00 && **s < 0xE000)
        return 0x10000 + ((c - 0xD800) << 10) + (*(*s)++ - 0xDC00);
    return (c >= 0xD800 && c < 0xE000) ? 0xFFFD : c;
}

/* Reads one code point from UTF-8, advancing *s. */
static uint32_t next8(const char **s)
{
    const unsigned char *p = (const unsigned char *)*s;
    uint32_t c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (c >= 0x80 && more == 0) { *s = (const char *)p; return 0xFFFD; }
    if (more) c &= 0x3F >> more;
    for (; more; more--, p++) {
        if ((*p & 0xC0) != 0x80) { *s = (const char *)p; return 0xFFFD; }
        c = (c << 6) | (*p & 0x3F);
    }
    *s = (const char *)p;
    return c > 0x10FFFF || (c >= 0xD800 && c < 0xE000) ? 0xFFFD : c;
}

size_t u16_to_u8(const uint16_t *s, char *out, size_t cap)
{
    size_t need = 0, put = 0;
    while (*s) {
        uint32_t c = next16(&s);
        char b[4];
        size_t n;
        if (c < 0x80) { b[0] = (char)c; n = 1; }
        else if (c < 0x800) { b[0] = (char)(0xC0 | c >> 6); b[1] = (char)(0x80 | (c & 0x3F)); n = 2; }
        else if (c < 0x10000) { b[0] = (char)(0xE0 | c >> 12); b[1] = (char)(0x80 | ((c >> 6) & 0x3F)); b[2] = (char)(0x80 | (c & 0x3F)); n = 3; }
        else { b[0] = (char)(0xF0 | c >> 18); b[1] = (char)(0x80 | ((c >> 12) & 0x3F)); b[2] = (char)(0x80 | ((c >> 6) & 0x3F)); b[3] = (char)(0x80 | (c & 0x3F)); n = 4; }
        /* Once one character did not fit, no later one is written either. */
        if (put == need && cap && need + n < cap) {
            for (size_t i = 0; i < n; i++) out[put++] = b[i];
        }
        need += n;
    }
    if (cap) out[put] = 0;
    return need;
}

size_t u8_to_u16(const char *s, uint16_t *out, size_t cap)
{
    size_t need = 0, put = 0;
    while (*s) {
        uint32_t c = next8(&s);
        uint16_t u[2];
        size_t n = 1;
        if (c >= 0x10000) { u[0] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); u[1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF)); n = 2; }
        else u[0] = (uint16_t)c;
        if (put == need && cap && need + n < cap) {
            for (size_t i = 0; i < n; i++) out[put++] = u[i];
        }
        need += n;
    }
    if (cap) out[put] = 0;
    return need;
}
