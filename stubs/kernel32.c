// Stand-in for kernel32.dll on Linux: the process-handle calls that Program.cs imports.
// Its handles are this process's own file descriptors, and a process handle is a pidfd.
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

#define CURRENT_PROCESS ((intptr_t)-1)
#define DUPLICATE_CLOSE_SOURCE 1
#define KEPT 256

// Linux cannot place a descriptor in another process, so the handles lent to one are kept
// here on its behalf, each under the handle of that process. A free slot has process 0.
static struct { intptr_t process, handle; } kept[KEPT];

static int Find(intptr_t process, intptr_t handle)
{
    for (int slot = 0; slot < KEPT; slot++)
        if (kept[slot].process == process && kept[slot].handle == handle) return slot;
    return -1;
}

static void Forget(int slot)
{
    close((int)kept[slot].handle);
    kept[slot].process = kept[slot].handle = 0;
}

intptr_t OpenProcess(uint32_t access, int inherit, int pid)
{
    long fd = syscall(SYS_pidfd_open, pid, 0);
    return fd < 0 ? 0 : fd;
}

intptr_t GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

int DuplicateHandle(intptr_t sourceProcess, intptr_t source, intptr_t targetProcess, intptr_t *target, uint32_t access, int inherit, uint32_t options)
{
    int slot = -1;
    if (sourceProcess != CURRENT_PROCESS)
    {
        slot = Find(sourceProcess, source);
        if (slot < 0) { errno = EBADF; return 0; }
        // Signal 0 only asks whether the process is still running.
        if (syscall(SYS_pidfd_send_signal, (int)sourceProcess, 0, NULL, 0) != 0)
        {
            for (slot = 0; slot < KEPT; slot++)
                if (kept[slot].process == sourceProcess) Forget(slot);
            errno = ESRCH;
            return 0;
        }
    }
    int empty = targetProcess == CURRENT_PROCESS ? -1 : Find(0, 0);
    if (targetProcess != CURRENT_PROCESS && empty < 0) { errno = EMFILE; return 0; }
    *target = dup((int)source);
    if (*target < 0) return 0;
    if (empty >= 0) { kept[empty].process = targetProcess; kept[empty].handle = *target; }
    if (options & DUPLICATE_CLOSE_SOURCE)
    {
        if (slot >= 0) Forget(slot);
        else close((int)source);
    }
    return 1;
}
