/* Stand-in for Windows' kernel32.dll GetTickCount: milliseconds since boot, wrapping at 2^32. */
#include <stdint.h>
#include <time.h>

uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}
