/* STAND-IN for the Windows user32.dll entries that MeldaTix's screen streamer and remote input
 * call, so the session runs under Mono and Xvfb: no cursor to draw, one input desktop named
 * "Default", and every input accepted (and ignored). Mono finds it as libuser32.dll.so beside the
 * program; tests/MeldaTix.Tests builds it into its output folder. */
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cbSize, flags; void *hCursor; POINT ptScreenPos; } CURSORINFO;

BOOL GetCursorInfo(CURSORINFO *info)
{
    info->flags = 0; /* not showing */
    info->hCursor = 0;
    info->ptScreenPos.x = info->ptScreenPos.y = 0;
    return 1;
}

void *OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access)
{
    return (void *)1;
}

BOOL GetUserObjectInformationW(void *obj, int index, void *info, uint32_t length, uint32_t *needed)
{
    static const uint16_t name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    *needed = sizeof name;
    if (index != 2 /* UOI_NAME */ || length < sizeof name)
        return 0;
    memcpy(info, name, sizeof name);
    return 1;
}

BOOL SetThreadDesktop(void *desktop)
{
    return 1;
}

BOOL CloseDesktop(void *desktop)
{
    return 1;
}

uint32_t SendInput(uint32_t count, void *inputs, int size)
{
    return count;
}
