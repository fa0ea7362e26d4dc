/* Stand-in for Windows' GetShortPathNameW (kernel32), not Windows: a Linux file system has no
   8.3 aliases, so the short path is the path itself, in UTF-16 as the caller marshals it. */
#include <stdint.h>

uint32_t GetShortPathNameW(const uint16_t *path, uint16_t *result, uint32_t length)
{
    uint32_t size = 0;
    while (path[size]) size++;
    if (size + 1 > length) return size + 1;
    for (uint32_t i = 0; i <= size; i++) result[i] = path[i];
    return size;
}
