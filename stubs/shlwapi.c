/* Stand-in for Windows' shlwapi.dll, so that LibraryService.NaturalCompare runs on Linux in the
 * tests. It holds StrCmpLogicalW alone: UTF-16 strings, runs of digits compared by their value,
 * other characters compared without regard to case, so "img2" comes before "img10".
 * The test project builds it with gcc into its output as libshlwapi.dll.so. */
#include <stdint.h>
#include <wctype.h>

static int is_digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *first, const uint16_t *second)
{
    while (*first && *second)
    {
        if (is_digit(*first) && is_digit(*second))
        {
            /* Leading zeros carry no value; then the longer run is the larger number, and runs of
             * the same length compare digit by digit. */
            while (*first == '0') first++;
            while (*second == '0') second++;
            const uint16_t *a = first, *b = second;
            while (is_digit(*a)) a++;
            while (is_digit(*b)) b++;
            if (a - first != b - second) return a - first < b - second ? -1 : 1;
            for (; first < a; first++, second++)
                if (*first != *second) return *first < *second ? -1 : 1;
            continue;
        }
        wint_t left = towlower(*first), right = towlower(*second);
        if (left != right) return left < right ? -1 : 1;
        first++;
        second++;
    }
    return *first ? 1 : *second ? -1 : 0;
}
