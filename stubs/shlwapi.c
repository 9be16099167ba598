/* Stand-in for Windows' shlwapi.dll under Mono: StrCmpLogicalW, the name order of Explorer.
   Runs of digits compare by their value ("file2" before "file10"); other characters compare
   without regard to case. Input is UTF-16, as the program passes it (CharSet.Unicode).
   Built by `make` into stubs/libshlwapi.so, found through LD_LIBRARY_PATH. */
#include <stdint.h>
#include <wctype.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

static uint32_t fold(uint16_t c) { return c < 128 ? (uint32_t)(c >= 'A' && c <= 'Z' ? c + 32 : c) : (uint32_t)towlower(c); }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *x = a, *y = b;
            while (digit(*x)) x++;
            while (digit(*y)) y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;   /* more digits, larger value */
            for (; a < x; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        uint32_t p = fold(*a), q = fold(*b);
        if (p != q) return p < q ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
