/*
 * Stand-in for the phone's coredll.dll, built as libcoredll.so: only GetVersionEx, whose major
 * version comes from the environment variable WM_MAJOR_VERSION (5 when unset), so that both of
 * the native forms that RIL picks by version can be run off the phone.
 */
#include <stdint.h>
#include <stdlib.h>

#define VER_PLATFORM_WIN32_CE 3

typedef struct
{
    uint32_t dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    uint16_t szCSDVersion[128];
} OSVERSIONINFO;

/* Fails unless the caller set dwOSVersionInfoSize to the full size; otherwise writes all of it. */
int GetVersionEx(OSVERSIONINFO *lpVersionInformation)
{
    const char *major = getenv("WM_MAJOR_VERSION");
    OSVERSIONINFO info = { sizeof info, major ? strtoul(major, NULL, 10) : 5, 0, 0, VER_PLATFORM_WIN32_CE };
    if (lpVersionInformation->dwOSVersionInfoSize != sizeof info)
        return 0;
    *lpVersionInformation = info;
    return 1;
}
