/*
 * Stands in for Windows' shell32.dll in the non-Windows (net10.0) build: the known folders, the
 * type names, the Recycle Bin and the "Open with" dialog — only the calls Bridge.Files makes.
 * Built by src/Bridge.Files.csproj into libshell32.dll.so for DllImport("shell32.dll").
 * Strings are UTF-16 (char16_t); the structs follow the C# declarations.
 *
 * The bin is kept as Windows keeps it: <mount>/$Recycle.Bin/<SID>/ on each disk mount, a deleted
 * item as $R<id><ext> beside its version-2 record $I<id><ext>. The SID is "S-1-22-1-<uid>".
 * Nothing here writes to standard output.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

#define E_UNEXPECTED 0x8000FFFF
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_SUPPORTED 50

static size_t u16len(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* UTF-8 copy of a UTF-16 string, malloc'd. */
static char *to_utf8(const char16_t *s)
{
    char *out = malloc(u16len(s) * 3 + 1), *o = out;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* UTF-16 copy of a UTF-8 string, malloc'd. */
static char16_t *to_utf16(const char *s)
{
    char16_t *out = malloc((strlen(s) + 1) * sizeof(char16_t)), *o = out;
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && *p) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 + (c >> 10); *o++ = 0xDC00 + (c & 0x3FF); }
        else *o++ = c;
    }
    *o = 0;
    return out;
}

/* ---- the bins ------------------------------------------------------------------------------ */

/* Filesystems on a disk, the ones .NET's DriveInfo calls fixed or removable. */
static int disk_type(const char *t)
{
    static const char *const disks[] = { "ext2", "ext3", "ext4", "xfs", "btrfs", "vfat", "exfat",
                                         "ntfs", "ntfs3", "overlay", "fuseblk", NULL };
    for (int i = 0; disks[i]; i++)
        if (!strcmp(t, disks[i])) return 1;
    return 0;
}

/* <mount>/$Recycle.Bin/<SID> into out (PATH_MAX). */
static void bin_of(const char *mount, char *out)
{
    snprintf(out, PATH_MAX, "%s/$Recycle.Bin/S-1-22-1-%u", strcmp(mount, "/") ? mount : "", (unsigned)getuid());
}

/* A file's size, or a folder's files added up (links not followed); with remove, each goes too. */
static int64_t walk(const char *path, int remove_too)
{
    struct stat st;
    int64_t sum = 0;
    if (lstat(path, &st)) return 0;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        for (struct dirent *e; d && (e = readdir(d)); ) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            char sub[PATH_MAX];
            snprintf(sub, sizeof sub, "%s/%s", path, e->d_name);
            sum += walk(sub, remove_too);
        }
        if (d) closedir(d);
    } else sum = st.st_size;
    if (remove_too) remove(path);
    return sum;
}

/* Goes through the bins of every disk mount. Counting: the items (records whose $R is there),
 * their bytes from the records added to *bytes. Emptying: removes and counts every entry. */
static int64_t each_entry(int empty, int64_t *bytes)
{
    int64_t n = 0;
    FILE *f = setmntent("/proc/self/mounts", "r");
    for (struct mntent *m; f && (m = getmntent(f)); ) {
        if (!disk_type(m->mnt_type)) continue;
        char bin[PATH_MAX], p[PATH_MAX + 256], item[PATH_MAX + 256];
        bin_of(m->mnt_dir, bin);
        DIR *d = opendir(bin);
        for (struct dirent *e; d && (e = readdir(d)); ) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(p, sizeof p, "%s/%s", bin, e->d_name);
            if (empty) { walk(p, 1); n++; continue; }
            if (strncmp(e->d_name, "$I", 2)) continue;
            snprintf(item, sizeof item, "%s/$R%s", bin, e->d_name + 2);
            FILE *rec = fopen(p, "rb");
            int64_t head[2];   /* version, size */
            struct stat st;
            if (rec && fread(head, 8, 2, rec) == 2 && !lstat(item, &st)) { n++; *bytes += head[1]; }
            if (rec) fclose(rec);
        }
        if (d) closedir(d);
    }
    if (f) endmntent(f);
    return n;
}

/* ---- SHGetKnownFolderPath ------------------------------------------------------------------ */

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

static const struct { GUID id; const char *folder; } known[] = {
    { { 0xB4BFCC3A, 0xDB2C, 0x424C, { 0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41 } }, "Desktop" },
    { { 0xFDD39AD0, 0x238F, 0x46AF, { 0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7 } }, "Documents" },
    { { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } }, "Downloads" },
    { { 0x33E28130, 0x4E1E, 0x4676, { 0x83, 0x5A, 0x98, 0x39, 0x5C, 0x3B, 0xC3, 0xBB } }, "Pictures" },
    { { 0x4BD8D571, 0x6D19, 0x48D3, { 0xBE, 0x97, 0x42, 0x22, 0x20, 0x08, 0x0E, 0x43 } }, "Music" },
    { { 0x18989B1D, 0x99B5, 0x455B, { 0x84, 0x1C, 0xAB, 0x7C, 0x74, 0xE4, 0xDD, 0xFC } }, "Videos" },
};

/* $HOME/<folder>, malloc'd (FreeCoTaskMem is free() here); nonzero when it isn't there. */
int32_t SHGetKnownFolderPath(const GUID *rfid, uint32_t flags, void *token, char16_t **path)
{
    for (size_t i = 0; i < sizeof known / sizeof known[0]; i++) {
        if (memcmp(&known[i].id, rfid, sizeof(GUID))) continue;
        char dir[PATH_MAX];
        struct stat st;
        snprintf(dir, sizeof dir, "%s/%s", getenv("HOME"), known[i].folder);
        if (stat(dir, &st) || !S_ISDIR(st.st_mode)) break;
        *path = to_utf16(dir);
        return 0;
    }
    return 0x80070000 | ERROR_FILE_NOT_FOUND;
}

/* ---- SHGetFileInfoW ------------------------------------------------------------------------ */

typedef struct {
    void *hIcon;
    int32_t iIcon;
    uint32_t dwAttributes;
    char16_t szDisplayName[260];
    char16_t szTypeName[80];
} SHFILEINFOW;

#define FILE_ATTRIBUTE_DIRECTORY 0x10u

static char16_t *put(char16_t *o, const char *s)
{
    while (*s) *o++ = *s++;
    return o;
}

/* Only the type name from the name and attributes (SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES):
 * the names Windows gives when no program has registered the type. */
uintptr_t SHGetFileInfoW(const char16_t *path, uint32_t attributes, SHFILEINFOW *info, uint32_t size, uint32_t flags)
{
    char16_t *o = info->szTypeName;
    const char16_t *dot = NULL;
    for (const char16_t *p = path; *p; p++)
        if (*p == '.') dot = p;
        else if (*p == '/' || *p == '\\') dot = NULL;
    if (attributes & FILE_ATTRIBUTE_DIRECTORY) o = put(o, "File folder");
    else {
        if (dot && dot[1]) {
            for (const char16_t *p = dot + 1; *p && o < info->szTypeName + 74; p++)
                *o++ = *p >= 'a' && *p <= 'z' ? *p - 32 : *p;
            *o++ = ' ';
        }
        o = put(o, "File");
    }
    *o = 0;
    return 1;
}

/* ---- SHFileOperationW: FO_DELETE to the bin ------------------------------------------------ */

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const char16_t *pFrom;
    const char16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const char16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3u
#define FOF_ALLOWUNDO 0x40u

/* Moves one item into the bin of its mount, its record beside it; 0 or an errno. */
static int recycle(const char16_t *original)
{
    char *path = to_utf8(original), *copy = strdup(path);
    char dir[PATH_MAX], mount[PATH_MAX] = "", bin[PATH_MAX], item[PATH_MAX + 256], record[PATH_MAX + 256];
    int err = 0, disk = 0;

    /* The mount is the longest one holding the real folder the item sits in. */
    if (!realpath(dirname(copy), dir)) { err = errno; goto done; }
    FILE *f = setmntent("/proc/self/mounts", "r");
    for (struct mntent *m; (m = getmntent(f)); ) {
        size_t k = strlen(m->mnt_dir);
        if (k >= strlen(mount) && !strncmp(m->mnt_dir, dir, k) && (k == 1 || dir[k] == '/' || !dir[k])) {
            strcpy(mount, m->mnt_dir);
            disk = disk_type(m->mnt_type);
        }
    }
    endmntent(f);
    if (!disk) {
        fprintf(stderr, "shell32: %s isn't on a disk, so has no Recycle Bin\n", path);
        free(path); free(copy);
        return ERROR_NOT_SUPPORTED;
    }

    bin_of(mount, bin);
    char *cut = strrchr(bin, '/');
    *cut = 0;
    if (!mkdir(bin, 01777)) chmod(bin, 01777);  /* shared by every user, as on Windows */
    *cut = '/';
    mkdir(bin, 0700);

    /* $R<id><ext> and $I<id><ext>, keeping the extension as Windows does. */
    static const char set[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    unsigned char r[6];
    char id[7] = "";
    getrandom(r, sizeof r, 0);
    for (int i = 0; i < 6; i++) id[i] = set[r[i] % 36];
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path, *ext = strrchr(base, '.');
    snprintf(item, sizeof item, "%s/$R%s%s", bin, id, ext ? ext : "");
    snprintf(record, sizeof record, "%s/$I%s%s", bin, id, ext ? ext : "");

    /* Version 2: version, size, deletion time (FILETIME, UTC), characters with the NUL, path. */
    FILE *rec = fopen(record, "wb");
    if (!rec) { err = errno; goto done; }
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    int64_t head[3] = { 2, walk(path, 0), (now.tv_sec + 11644473600LL) * 10000000LL + now.tv_nsec / 100 };
    int32_t chars = (int32_t)u16len(original) + 1;
    fwrite(head, sizeof head, 1, rec);
    fwrite(&chars, sizeof chars, 1, rec);
    fwrite(original, sizeof(char16_t), chars, rec);
    fclose(rec);
    if (rename(path, item)) { err = errno; unlink(record); }

done:
    if (err) fprintf(stderr, "shell32: can't move %s to the Recycle Bin: %s\n", path, strerror(err));
    free(path);
    free(copy);
    return err;
}

/* Only deleting to the bin. Every item is checked first, so a missing one moves nothing. */
int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO)) return ERROR_NOT_SUPPORTED;
    for (const char16_t *p = op->pFrom; *p; p += u16len(p) + 1) {
        char *path = to_utf8(p);
        struct stat st;
        int err = lstat(path, &st) ? errno : 0;
        if (err) fprintf(stderr, "shell32: can't move %s to the Recycle Bin: %s\n", path, strerror(err));
        free(path);
        if (err) return err;
    }
    for (const char16_t *p = op->pFrom; *p; p += u16len(p) + 1) {
        int err = recycle(p);
        if (err) return err;
    }
    return 0;
}

/* ---- SHQueryRecycleBinW / SHEmptyRecycleBinW (root is always null: every disk's bin) -------- */

typedef struct { int32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

int32_t SHQueryRecycleBinW(const char16_t *root, SHQUERYRBINFO *info)
{
    info->i64Size = 0;
    info->i64NumItems = each_entry(0, &info->i64Size);
    return 0;
}

/* Already empty is E_UNEXPECTED, as on Windows. */
int32_t SHEmptyRecycleBinW(void *hwnd, const char16_t *root, uint32_t flags)
{
    return each_entry(1, NULL) ? 0 : (int32_t)E_UNEXPECTED;
}

/* ---- SHOpenWithDialog ---------------------------------------------------------------------- */

typedef struct {
    const char16_t *pcszFile;
    const char16_t *pcszClass;
    uint32_t oaifInFlags;
} OPENASINFO;

/* No dialog here: says what it was asked to offer, on standard error. */
int32_t SHOpenWithDialog(void *hwnd, const OPENASINFO *info)
{
    char *path = to_utf8(info->pcszFile);
    fprintf(stderr, "open with: %s\n", path);
    free(path);
    return 0;
}
