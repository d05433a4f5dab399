/* Stand-in for the Windows kernel32 DLL on Linux: the file-mapping calls that ApiHelper declares,
   over POSIX shared memory (/dev/shm). Built as libkernel32.so by stubs.targets. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

struct view { void *address; size_t length; struct view *next; };

static __thread unsigned int lastError;
static struct view *views;
static pthread_mutex_t viewsLock = PTHREAD_MUTEX_INITIALIZER;

static intptr_t fail(int error)
{
    lastError = error;
    return 0;
}

/* The handle is the descriptor + 1, so that descriptor 0 gives no handle of 0. */
int CreateFileMappingA(intptr_t file, void *attributes, int protect, int sizeHigh, int sizeLow, const char *name)
{
    char path[256];
    struct stat st;
    int fd, error = 0;
    snprintf(path, sizeof path, "/%s", name);
    fd = shm_open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return fail(errno);
    if (fstat(fd, &st) != 0)
        error = errno;
    else if (st.st_size == 0 && sizeLow <= 0)
        error = EINVAL;
    else if (st.st_size == 0 && ftruncate(fd, sizeLow) != 0)
        error = errno;
    if (error != 0)
    {
        close(fd);
        return fail(error);
    }
    return fd + 1;
}

void *MapViewOfFile(intptr_t handle, int access, int offsetHigh, int offsetLow, size_t bytes)
{
    struct stat st;
    struct view *v;
    off_t offset = ((off_t)(unsigned int)offsetHigh << 32) | (unsigned int)offsetLow;
    void *address;
    if (fstat(handle - 1, &st) != 0)
        return (void *)fail(errno);
    if (offset + (off_t)bytes > st.st_size)
        return (void *)fail(EINVAL);
    address = mmap(NULL, bytes, PROT_READ | PROT_WRITE, MAP_SHARED, handle - 1, offset);
    if (address == MAP_FAILED)
        return (void *)fail(errno);
    v = malloc(sizeof *v);
    v->address = address;
    v->length = bytes;
    pthread_mutex_lock(&viewsLock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&viewsLock);
    return address;
}

int UnmapViewOfFile(void *address)
{
    struct view **p, *v = NULL;
    pthread_mutex_lock(&viewsLock);
    for (p = &views; *p != NULL; p = &(*p)->next)
        if ((*p)->address == address)
        {
            v = *p;
            *p = v->next;
            break;
        }
    pthread_mutex_unlock(&viewsLock);
    if (v == NULL)
        return fail(EINVAL);
    munmap(v->address, v->length);
    free(v);
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close(handle - 1) == 0 ? 1 : fail(errno);
}

int GetHandleInformation(intptr_t handle, unsigned int *flags)
{
    if (fcntl(handle - 1, F_GETFD) == -1)
        return fail(errno);
    *flags = 0;
    return 1;
}

unsigned int GetLastError(void)
{
    return lastError;
}
