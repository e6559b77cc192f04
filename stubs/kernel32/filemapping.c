/*
 * Stand-in for the Windows kernel32 file-mapping calls that MemoryMappedFile makes
 * (OpenFileMapping, CreateFileMapping, GetSystemInfo, MapViewOfFile, UnmapViewOfFile,
 * CloseHandle), done with mmap for Mono on Linux. The file handle it is given is the Unix file
 * descriptor of Mono's FileStream. A mapping handle stands for a read-only section of that file,
 * found again by its name while a handle to it is open. As on Windows, a read-only section is at
 * most as large as its file, and all bytes of a view lie within its section; a view reads zeros
 * past the end of a file that has shrunk since. On failure errno is set to the Win32 error code,
 * which Mono gives back as Marshal.GetLastWin32Error; on success to 0.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define PAGE_READONLY 0x02
#define FILE_MAP_WRITE 0x0002

typedef struct section
{
    int fd;
    uint64_t size;
    char *name;
    int handles;
    struct section *next;
} section;

typedef struct view
{
    void *base;
    size_t length;
    struct view *next;
} view;

/* The layout of Windows' SYSTEM_INFO, as the caller's struct declares it. */
typedef struct
{
    uint32_t oemId;
    uint32_t pageSize;
    void *minimumApplicationAddress;
    void *maximumApplicationAddress;
    uintptr_t activeProcessorMask;
    uint32_t numberOfProcessors;
    uint32_t processorType;
    uint32_t allocationGranularity;
    uint16_t processorLevel;
    uint16_t processorRevision;
} system_info;

static section *sections;
static view *views;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int win32_error(int posix)
{
    switch (posix)
    {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case EMFILE: return ERROR_TOO_MANY_OPEN_FILES;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_INVALID_PARAMETER;
    }
}

/* Leaves the lock and returns with the error code (0: success) in errno. */
static void *leave(void *result, int error)
{
    pthread_mutex_unlock(&lock);
    errno = error;
    return result;
}

/* Called with the lock held: the open section with this handle or this name, or NULL. */
static section *find_section(const void *handle, const char *name)
{
    section *s;
    for (s = sections; s != NULL; s = s->next)
    {
        if (s == handle || (name != NULL && s->name != NULL && strcmp(s->name, name) == 0))
        {
            return s;
        }
    }
    return NULL;
}

void *OpenFileMappingA(uint32_t desiredAccess, int32_t inheritHandle, const char *name)
{
    section *s;
    pthread_mutex_lock(&lock);
    s = name == NULL ? NULL : find_section(NULL, name);
    if (s == NULL)
    {
        return leave(NULL, name == NULL ? ERROR_INVALID_PARAMETER : ERROR_FILE_NOT_FOUND);
    }
    s->handles++;
    return leave(s, 0);
}

void *CreateFileMappingA(void *file, void *attributes, uint32_t protect, uint32_t maximumSizeHigh,
        uint32_t maximumSizeLow, const char *name)
{
    section *s;
    struct stat st;
    int fd;
    pthread_mutex_lock(&lock);
    if (protect != PAGE_READONLY)
    {
        return leave(NULL, ERROR_INVALID_PARAMETER);
    }
    s = name == NULL ? NULL : find_section(NULL, name);
    if (s != NULL)
    {
        s->handles++;
        return leave(s, ERROR_ALREADY_EXISTS);
    }
    fd = dup((int)(intptr_t)file);
    if (fd < 0 || fstat(fd, &st) != 0 || (s = calloc(1, sizeof(section))) == NULL)
    {
        int error = win32_error(errno);
        if (fd >= 0)
        {
            close(fd);
        }
        return leave(NULL, error);
    }
    s->fd = fd;
    /* A maximum size of 0 is the size of the file; a read-only section cannot grow its file. */
    s->size = ((uint64_t)maximumSizeHigh << 32) | maximumSizeLow;
    if (s->size == 0)
    {
        s->size = (uint64_t)st.st_size;
    }
    else if (s->size > (uint64_t)st.st_size)
    {
        close(fd);
        free(s);
        return leave(NULL, ERROR_NOT_ENOUGH_MEMORY);
    }
    s->name = name == NULL ? NULL : strdup(name);
    s->handles = 1;
    s->next = sections;
    sections = s;
    return leave(s, 0);
}

/* The caller reads only the allocation granularity, which is the page size on Linux. */
void GetSystemInfo(system_info *info)
{
    memset(info, 0, sizeof(system_info));
    info->pageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->allocationGranularity = info->pageSize;
    info->numberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
}

void *MapViewOfFile(void *mapping, uint32_t desiredAccess, uint32_t fileOffsetHigh,
        uint32_t fileOffsetLow, int32_t numberOfBytesToMap)
{
    section *s;
    view *v;
    struct stat st;
    void *base;
    uint64_t offset = ((uint64_t)fileOffsetHigh << 32) | fileOffsetLow;
    size_t length = (size_t)numberOfBytesToMap;
    pthread_mutex_lock(&lock);
    s = find_section(mapping, NULL);
    if (s == NULL)
    {
        return leave(NULL, ERROR_INVALID_HANDLE);
    }
    if ((desiredAccess & FILE_MAP_WRITE) != 0 || offset + length > s->size)
    {
        return leave(NULL, ERROR_ACCESS_DENIED);
    }
    if (fstat(s->fd, &st) != 0)
    {
        return leave(NULL, win32_error(errno));
    }
    /* Zero pages for the whole view, then the part that the file holds mapped over them. */
    base = mmap(NULL, length, PROT_READ, MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
    if (base == MAP_FAILED)
    {
        return leave(NULL, win32_error(errno));
    }
    if (offset < (uint64_t)st.st_size)
    {
        uint64_t inFile = (uint64_t)st.st_size - offset;
        if (mmap(base, inFile < length ? (size_t)inFile : length, PROT_READ, MAP_SHARED | MAP_FIXED,
                s->fd, (off_t)offset) == MAP_FAILED)
        {
            int error = win32_error(errno);
            munmap(base, length);
            return leave(NULL, error);
        }
    }
    v = malloc(sizeof(view));
    if (v == NULL)
    {
        munmap(base, length);
        return leave(NULL, ERROR_NOT_ENOUGH_MEMORY);
    }
    v->base = base;
    v->length = length;
    v->next = views;
    views = v;
    return leave(base, 0);
}

int32_t UnmapViewOfFile(void *baseAddress)
{
    view **link;
    pthread_mutex_lock(&lock);
    for (link = &views; *link != NULL; link = &(*link)->next)
    {
        view *v = *link;
        if (v->base == baseAddress)
        {
            munmap(v->base, v->length);
            *link = v->next;
            free(v);
            leave(NULL, 0);
            return 1;
        }
    }
    leave(NULL, ERROR_INVALID_PARAMETER);
    return 0;
}

/* Closes a mapping handle; the section goes when its last handle is closed. Its views stay. */
int32_t CloseHandle(void *handle)
{
    section **link;
    pthread_mutex_lock(&lock);
    for (link = &sections; *link != NULL; link = &(*link)->next)
    {
        section *s = *link;
        if (s == handle)
        {
            if (--s->handles == 0)
            {
                *link = s->next;
                close(s->fd);
                free(s->name);
                free(s);
            }
            leave(NULL, 0);
            return 1;
        }
    }
    leave(NULL, ERROR_INVALID_HANDLE);
    return 0;
}
