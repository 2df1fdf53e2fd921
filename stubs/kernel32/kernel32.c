/* Stand-in for the two kernel32 calls the Inference helper makes, so that its own code runs on
 * Linux. Built by 002_Inference/Rallalix.Inference.csproj with gcc as libkernel32.dll.so beside the
 * program, where .NET finds it for DllImport("kernel32.dll"). Not built for a Windows target. */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* The path of an open file, read from /proc/self/fd; on .NET for Linux a SafeFileHandle holds the
 * file descriptor. Like the Windows call: the length without the terminator when it fits, the
 * size needed (with the terminator) when the buffer is too small, 0 on failure. */
uint32_t GetFinalPathNameByHandleW(intptr_t file, uint16_t *path, uint32_t length, uint32_t flags)
{
    (void)flags;
    char link[64], target[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%ld", (long)file);
    ssize_t size = readlink(link, target, sizeof target - 1);
    if (size <= 0) return 0;
    uint16_t units[PATH_MAX * 2];
    uint32_t count = 0;
    for (ssize_t i = 0; i < size;)
    {
        /* UTF-8 to UTF-16, with surrogate pairs above U+FFFF. */
        unsigned char lead = (unsigned char)target[i];
        int extra = lead < 0x80 ? 0 : lead < 0xE0 ? 1 : lead < 0xF0 ? 2 : 3;
        uint32_t code = extra == 0 ? lead : lead & (0x3F >> extra);
        if (i + extra >= size) return 0;
        for (int k = 1; k <= extra; k++) code = (code << 6) | ((unsigned char)target[i + k] & 0x3F);
        i += extra + 1;
        if (code >= 0x10000)
        {
            code -= 0x10000;
            units[count++] = (uint16_t)(0xD800 | (code >> 10));
            units[count++] = (uint16_t)(0xDC00 | (code & 0x3FF));
        }
        else units[count++] = (uint16_t)code;
    }
    if (count + 1 > length) return count + 1;
    for (uint32_t i = 0; i < count; i++) path[i] = units[i];
    path[count] = 0;
    return count;
}

static uint32_t error_mode;

/* Linux shows no error dialogs; the mode is only kept, and the previous one returned. */
uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t previous = error_mode;
    error_mode = mode;
    return previous;
}
