/* Stand-in for the part of Windows' kernel32 that the service object imports (CreateFile, WriteFile,
   CloseHandle, GetCommState, SetCommState, GetCommTimeouts, SetCommTimeouts), over POSIX files and
   termios. A handle is the file descriptor plus one, so that it is never 0. */
#include <fcntl.h>
#include <stdint.h>
#include <termios.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FD(handle) ((int)(handle) - 1)

typedef struct
{
    int32_t DCBlength;
    int32_t BaudRate;
    uint32_t Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct
{
    int32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
    int32_t WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

static const struct { int32_t rate; speed_t speed; } speeds[] =
{
    { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 },
    { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }
};
static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 }; /* ByteSize 5 to 8 */

/* opens an existing file or device (OPEN_EXISTING: nothing is created); errno tells a failure */
intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, void *templateFile)
{
    int mode = !(access & GENERIC_READ) ? O_WRONLY : (access & GENERIC_WRITE) ? O_RDWR : O_RDONLY;
    int fd = open(name, mode | O_NOCTTY);
    return fd < 0 ? -1 : fd + 1;
}

int32_t WriteFile(intptr_t handle, const uint8_t *buffer, int32_t count, int32_t *written, void *overlapped)
{
    ssize_t n = write(FD(handle), buffer, count);
    *written = n < 0 ? 0 : (int32_t)n;
    return n >= 0;
}

int32_t CloseHandle(intptr_t handle)
{
    return close(FD(handle)) == 0;
}

/* fails on a handle that is not a terminal */
int32_t GetCommState(intptr_t handle, DCB *dcb)
{
    struct termios t;
    if (tcgetattr(FD(handle), &t) != 0)
        return 0;
    for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
        if (speeds[i].speed == cfgetospeed(&t))
            dcb->BaudRate = speeds[i].rate;
    for (int i = 0; i < 4; i++)
        if (sizes[i] == (t.c_cflag & CSIZE))
            dcb->ByteSize = (uint8_t)(5 + i);
    dcb->Parity = !(t.c_cflag & PARENB) ? 0 : (t.c_cflag & PARODD) ? 1 : 2; /* NOPARITY, ODDPARITY, EVENPARITY */
    dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0; /* TWOSTOPBITS, ONESTOPBIT */
    return 1;
}

/* applies baud rate, byte size, parity and stop bits; output goes to the device unchanged */
int32_t SetCommState(intptr_t handle, DCB *dcb)
{
    struct termios t;
    if (tcgetattr(FD(handle), &t) != 0 || dcb->ByteSize < 5 || dcb->ByteSize > 8)
        return 0;
    for (size_t i = 0; i < sizeof speeds / sizeof speeds[0]; i++)
        if (speeds[i].rate == dcb->BaudRate)
        {
            cfsetispeed(&t, speeds[i].speed);
            cfsetospeed(&t, speeds[i].speed);
        }
    t.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
    t.c_cflag |= sizes[dcb->ByteSize - 5];
    t.c_cflag |= dcb->Parity == 1 ? PARENB | PARODD : dcb->Parity == 2 ? PARENB : 0;
    t.c_cflag |= dcb->StopBits == 2 ? CSTOPB : 0;
    t.c_oflag &= ~OPOST;
    return tcsetattr(FD(handle), TCSANOW, &t) == 0;
}

/* termios has no write timeouts: these only tell whether the handle is a terminal */
int32_t GetCommTimeouts(intptr_t handle, COMMTIMEOUTS *timeouts)
{
    return isatty(FD(handle));
}

int32_t SetCommTimeouts(intptr_t handle, COMMTIMEOUTS *timeouts)
{
    return isatty(FD(handle));
}
