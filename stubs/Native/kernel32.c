/* Stands in for the four kernel32.dll process-memory calls of MusicProgressReader and
 * FenreRen.NowPlaying on Linux, where .NET loads "kernel32.dll" as libkernel32.dll.so beside
 * the program: OpenProcess, CloseHandle, ReadProcessMemory and VirtualQueryEx over
 * /proc/<pid>/mem and /proc/<pid>/maps, with Windows' return conventions (BOOL as int32). */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { int pid; int mem; } proc_t;

typedef struct { /* MEMORY_BASIC_INFORMATION64 */
    uint64_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect, Alignment1;
    uint64_t RegionSize;
    uint32_t State, Protect, Type, Alignment2;
} mbi64_t;

#define MEM_COMMIT 0x1000u
#define MEM_FREE 0x10000u
#define MEM_PRIVATE 0x20000u
#define MEM_MAPPED 0x40000u
#define USER_TOP 0x800000000000ull /* end of the user address space */

void *OpenProcess(uint32_t access, int32_t inherit, int32_t pid)
{
    char path[64];
    (void)access; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return NULL;
    proc_t *h = malloc(sizeof *h);
    if (!h) { close(fd); return NULL; }
    h->pid = pid; h->mem = fd;
    return h;
}

int32_t CloseHandle(void *handle)
{
    proc_t *h = handle;
    if (!h) return 0;
    close(h->mem);
    free(h);
    return 1;
}

/* Fails (FALSE) unless every byte was read; *read tells how many were. */
int32_t ReadProcessMemory(void *handle, uint64_t addr, void *buf, size_t size, size_t *read)
{
    proc_t *h = handle;
    size_t got = 0;
    while (h && got < size) {
        ssize_t n = pread(h->mem, (char *)buf + got, size - got, (off_t)(addr + got));
        if (n <= 0) break;
        got += (size_t)n;
    }
    if (read) *read = got;
    return h && got == size;
}

static uint32_t protect_of(const char *perm)
{
    int r = perm[0] == 'r', w = perm[1] == 'w', x = perm[2] == 'x';
    if (!r && !w && !x) return 0x01;               /* PAGE_NOACCESS */
    if (x) return w ? 0x40 : r ? 0x20 : 0x10;      /* EXECUTE_READWRITE / _READ / EXECUTE */
    return w ? 0x04 : 0x02;                        /* READWRITE / READONLY */
}

/* The mapping holding addr, or the free gap from addr to the next one; 0 past user space. */
size_t VirtualQueryEx(void *handle, uint64_t addr, mbi64_t *out, size_t len)
{
    proc_t *h = handle;
    char path[64], line[512], perm[8];
    if (!h || !out || len < sizeof *out || addr >= USER_TOP) return 0;
    snprintf(path, sizeof path, "/proc/%d/maps", h->pid);
    FILE *f = fopen(path, "re");
    if (!f) return 0;
    uint64_t page = addr & ~0xfffull, next = USER_TOP;
    memset(out, 0, sizeof *out);
    while (fgets(line, sizeof line, f)) {
        unsigned long long lo, hi, ino;
        if (sscanf(line, "%llx-%llx %7s %*s %*s %llu", &lo, &hi, perm, &ino) != 4) continue;
        if (hi <= page) continue;
        if (lo <= page) {
            out->BaseAddress = out->AllocationBase = page;
            out->RegionSize = hi - page;
            out->State = MEM_COMMIT;
            out->Protect = out->AllocationProtect = protect_of(perm);
            out->Type = perm[3] == 's' && ino ? MEM_MAPPED : MEM_PRIVATE;
            fclose(f);
            return sizeof *out;
        }
        next = lo;
        break;
    }
    fclose(f);
    out->BaseAddress = out->AllocationBase = page;
    out->RegionSize = (next < USER_TOP ? next : USER_TOP) - page;
    out->State = MEM_FREE;
    out->Protect = 0x01;
    return sizeof *out;
}
