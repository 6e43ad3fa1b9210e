/*
 * Stand-in for the Windows kernel32 process-memory calls on Linux, loaded by .NET's DllImport
 * probing as libkernel32.so. A process handle is the process id. Reads and writes go through
 * process_vm_readv/process_vm_writev; region queries read /proc/PID/maps.
 * Build: cc -shared -fPIC -o <outdir>/libkernel32.so stubs/kernel32/kernel32.c
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <signal.h>
#include <errno.h>
#include <sys/uio.h>

typedef struct {
    uintptr_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return NULL;
    return (void *)(intptr_t)pid;
}

int CloseHandle(void *handle) { (void)handle; return 1; }

static int transfer(void *handle, uintptr_t address, void *buffer, size_t size, size_t *done, int write)
{
    struct iovec local = { buffer, size }, remote = { (void *)address, size };
    ssize_t n = write ? process_vm_writev((pid_t)(intptr_t)handle, &local, 1, &remote, 1, 0)
                      : process_vm_readv((pid_t)(intptr_t)handle, &local, 1, &remote, 1, 0);
    if (done) *done = n > 0 ? (size_t)n : 0;
    return n == (ssize_t)size;
}

int ReadProcessMemory(void *h, uintptr_t a, void *b, size_t s, size_t *r) { return transfer(h, a, b, s, r, 0); }
int WriteProcessMemory(void *h, uintptr_t a, void *b, size_t s, size_t *w) { return transfer(h, a, b, s, w, 1); }

size_t VirtualQueryEx(void *handle, uintptr_t address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    char path[64], line[512], perms[8], file[256];
    unsigned long start, end;
    snprintf(path, sizeof path, "/proc/%d/maps", (int)(intptr_t)handle);
    FILE *maps = fopen(path, "r");
    if (!maps || length < sizeof *info) { if (maps) fclose(maps); return 0; }
    address &= ~(uintptr_t)0xfff;
    size_t result = 0;
    while (fgets(line, sizeof line, maps)) {
        file[0] = 0;
        if (sscanf(line, "%lx-%lx %7s %*s %*s %*s %255s", &start, &end, perms, file) < 3 || end <= address) continue;
        memset(info, 0, sizeof *info);
        if (address < start) { /* gap before this mapping: free */
            info->BaseAddress = address; info->RegionSize = start - address;
            info->State = 0x10000; info->Protect = 0x01;
        } else {
            int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
            info->BaseAddress = address; info->AllocationBase = start; info->RegionSize = end - address;
            info->State = 0x1000;
            info->Protect = x ? (w ? 0x40 : r ? 0x20 : 0x10) : (w ? 0x04 : r ? 0x02 : 0x01);
            info->AllocationProtect = info->Protect;
            info->Type = perms[3] == 's' ? 0x40000 : file[0] == '/' ? 0x1000000 : 0x20000;
        }
        result = sizeof *info;
        break;
    }
    fclose(maps);
    return result;
}
