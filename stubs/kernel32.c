/*
 * Stand-in for the two kernel32.dll calls that UsbDevices makes (CreateFile, WriteFile), so that
 * probe and send usb run off Windows. The device path is a file path: a regular file, a FIFO or a
 * Linux printer device such as /dev/usb/lp0. The handle is the file descriptor, which .NET closes.
 * Build: gcc -shared -fPIC -o stubs/kernel32.dll.so stubs/kernel32.c
 */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <unistd.h>

/* Win32 codes that UsbDevices.UsbError reads from the last error. */
static int win32_error(int error)
{
    switch (error)
    {
    case ENOENT: case ENOTDIR: return 2;
    case EACCES: case EPERM: case EROFS: return 5;
    case EBUSY: return 32;
    default: return 31;
    }
}

/* The path comes as UTF-16 (CharSet.Unicode); open() wants UTF-8. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t units = 0;
    while (in[units]) units++;
    char *from = (char *)in, *to = out;
    size_t left = units * sizeof *in, room = size - 1;
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    size_t result = iconv(utf16, &from, &left, &to, &room);
    iconv_close(utf16);
    *to = 0;
    return result != (size_t)-1;
}

/* Opens an existing path for reading and writing, creating nothing; -1 on failure. */
intptr_t CreateFile(const uint16_t *file_name, uint32_t desired_access, uint32_t share_mode, void *security_attributes,
    uint32_t creation_disposition, uint32_t flags_and_attributes, void *template_file)
{
    char path[4096];
    if (!to_utf8(file_name, path, sizeof path))
    {
        errno = 31;
        return -1;
    }
    int fd = open(path, O_RDWR | O_NOCTTY | O_CLOEXEC);
    if (fd < 0)
    {
        errno = win32_error(errno);
        return -1;
    }
    return fd;
}

/* Writes the whole buffer unless a write fails; the count written is reported either way. */
int WriteFile(intptr_t handle, const uint8_t *buffer, int count, int *written, void *overlapped)
{
    *written = 0;
    while (*written < count)
    {
        ssize_t n = write((int)handle, buffer + *written, (size_t)(count - *written));
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0)
        {
            errno = win32_error(errno);
            return 0;
        }
        *written += (int)n;
    }
    return 1;
}
