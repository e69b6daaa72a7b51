/*
 * Stand-in for Windows' kernel32.dll, for the tests on Linux: the three calls that
 * DriveImageWriter makes, on plain files. A drive is an image file, a volume a folder.
 * Built by the test build as libkernel32.dll.so, which .NET probes for "kernel32.dll".
 * A failure leaves errno, which .NET reads as the last error.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* The path comes as UTF-16 (CharSet.Unicode); \\.\ in front of it is dropped. */
intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    size_t length = 0;
    while (name[length])
        length++;

    char *path = malloc(length * 3 + 1), *out = path;
    if (!path)
        return -1;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < length) {
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xF0 | c >> 18);
            *out++ = (char)(0x80 | (c >> 12 & 0x3F));
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = '\0';

    const char *file = strncmp(path, "\\\\.\\", 4) == 0 ? path + 4 : path;
    /* A volume's folder opens read-only. */
    int fd = open(file, O_RDWR);
    if (fd < 0)
        fd = open(file, O_RDONLY);

    int error = errno;
    free(path);
    errno = error;
    return fd;
}

/* A file has nothing to lock or dismount. */
int DeviceIoControl(intptr_t device, uint32_t code, void *in, uint32_t in_size,
                    void *out, uint32_t out_size, int32_t *returned, void *overlapped)
{
    *returned = 0;
    return 1;
}

int WriteFile(intptr_t file, const void *buffer, int32_t count, int32_t *written, void *overlapped)
{
    ssize_t result = write((int)file, buffer, (size_t)count);
    *written = result < 0 ? 0 : (int32_t)result;
    return result >= 0;
}
