/* Stand-in for running on Linux: UTF-16 <-> UTF-8 helpers shared by the Windows DLL
   stand-ins. Strings the program passes with CharSet.Unicode arrive as UTF-16 code
   units (uint16_t), not as Linux's 32-bit wchar_t. */
#ifndef STUBS_TEXT_H
#define STUBS_TEXT_H

#include <stddef.h>
#include <stdint.h>

/* Exported entry points of the stand-in libraries; everything else stays private. */
#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;
typedef uint32_t DWORD;

/* Length of a NUL-terminated UTF-16 string in code units. */
size_t u16len(const uint16_t *s);

/* Converts UTF-16 to UTF-8. Writes at most cap-1 bytes plus a NUL (nothing when cap is 0),
   never splitting a character, and returns the bytes the whole string needs (no NUL). */
size_t u16_to_u8(const uint16_t *s, char *out, size_t cap);

/* Converts UTF-8 to UTF-16 the same way: at most cap-1 units plus a NUL, never splitting a
   surrogate pair; returns the units the whole string needs (no NUL). */
size_t u8_to_u16(const char *s, uint16_t *out, size_t cap);

#endif
