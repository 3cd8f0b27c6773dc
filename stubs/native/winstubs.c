/*
 * Stand-in for the Windows functions of kernel32.dll and shell32.dll that the program calls,
 * reached through the dllmap of ReparBoost.exe.config. It reads this machine's /proc and the
 * freedesktop trash.
 */
#define _XOPEN_SOURCE 700
#include <errno.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t length, memory_load;
    uint64_t total_phys, avail_phys, total_page_file, avail_page_file, total_virtual, avail_virtual, avail_extended_virtual;
} MEMORYSTATUSEX;

typedef struct { uint32_t size; int64_t bytes, items; } SHQUERYRBINFO;

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define HRESULT_FROM_ERRNO(e) ((int32_t)(0x80070000u | ((uint32_t)(e) & 0xFFFFu)))

static void set_filetime(FILETIME *time, uint64_t value)
{
    time->low = (uint32_t)value;
    time->high = (uint32_t)(value >> 32);
}

/* Windows' meaning: 100-ns units, kernel time includes idle time, idle includes iowait. */
int GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, soft = 0, steal = 0;
    FILE *stat = fopen("/proc/stat", "r");
    if (!stat) return 0;
    int read = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &soft, &steal);
    fclose(stat);
    if (read < 4) return 0;
    uint64_t hz = (uint64_t)sysconf(_SC_CLK_TCK), scale = 10000000ULL / (hz ? hz : 100);
    uint64_t idle_ticks = i + w;
    if (idle) set_filetime(idle, idle_ticks * scale);
    if (kernel) set_filetime(kernel, (s + irq + soft + steal + idle_ticks) * scale);
    if (user) set_filetime(user, (u + n) * scale);
    return 1;
}

static int meminfo(const char *name, uint64_t *kilobytes)
{
    char key[64];
    unsigned long long value;
    FILE *info = fopen("/proc/meminfo", "r");
    if (!info) return 0;
    while (fscanf(info, "%63[^:]: %llu kB\n", key, &value) == 2)
        if (strcmp(key, name) == 0) { fclose(info); *kilobytes = value; return 1; }
    fclose(info);
    return 0;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    uint64_t total, available, swap_total = 0, swap_free = 0;
    if (!status || status->length != sizeof(MEMORYSTATUSEX)) { errno = EINVAL; return 0; }
    if (!meminfo("MemTotal", &total) || !meminfo("MemAvailable", &available) || total == 0) return 0;
    meminfo("SwapTotal", &swap_total);
    meminfo("SwapFree", &swap_free);
    status->memory_load = (uint32_t)((total - available) * 100 / total);
    status->total_phys = total * 1024;
    status->avail_phys = available * 1024;
    status->total_page_file = (total + swap_total) * 1024;
    status->avail_page_file = (available + swap_free) * 1024;
    status->total_virtual = 1ULL << 47;
    status->avail_virtual = 1ULL << 47;
    status->avail_extended_virtual = 0;
    return 1;
}

/* The freedesktop trash of this user: $XDG_DATA_HOME/Trash, else ~/.local/share/Trash. */
static void trash_path(char *buffer, size_t size, const char *leaf)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(buffer, size, "%s/Trash/%s", data, leaf);
    else snprintf(buffer, size, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", leaf);
}

static int64_t tree_bytes;

static int add_bytes(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    (void)path; (void)walk;
    if (type == FTW_F || type == FTW_SL) tree_bytes += info->st_size;
    return 0;
}

int32_t SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[4096], item[4352];
    (void)root;
    if (!info || info->size != sizeof(SHQUERYRBINFO)) return E_INVALIDARG;
    info->bytes = info->items = 0;
    trash_path(files, sizeof files, "files");
    DIR *folder = opendir(files);
    if (!folder) return errno == ENOENT ? S_OK : HRESULT_FROM_ERRNO(errno);
    struct dirent *entry;
    while ((entry = readdir(folder)) != NULL)
    {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0) continue;
        snprintf(item, sizeof item, "%s/%s", files, entry->d_name);
        tree_bytes = 0;
        nftw(item, add_bytes, 16, FTW_PHYS);
        info->items++;
        info->bytes += tree_bytes;
    }
    closedir(folder);
    return S_OK;
}

static int remove_entry(const char *path, const struct stat *info, int type, struct FTW *walk)
{
    (void)info; (void)type;
    if (walk->level == 0) return 0;
    return remove(path) == 0 ? 0 : errno;
}

/* Removes the trash's files and their info/ entries; the owner window and flags have no use here. */
int32_t SHEmptyRecycleBinW(void *owner, const uint16_t *root, uint32_t flags)
{
    char path[4096];
    (void)owner; (void)root; (void)flags;
    const char *leaves[] = { "files", "info" };
    for (int index = 0; index < 2; index++)
    {
        trash_path(path, sizeof path, leaves[index]);
        struct stat folder;
        if (stat(path, &folder) != 0) continue;
        int result = nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
        if (result != 0) return HRESULT_FROM_ERRNO(result > 0 ? result : errno);
    }
    return S_OK;
}
