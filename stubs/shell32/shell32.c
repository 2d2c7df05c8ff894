/*
 * Stands in for Windows' shell32.dll in the non-Windows (net10.0) build: the known folders, the
 * type names, the Recycle Bin (send to it, count it, empty it) and the "Open with" dialog.
 * Built by src/Bridge.Files.csproj into libshell32.dll.so, which .NET loads for
 * DllImport("shell32.dll"). Only the calls Bridge.Files makes are here.
 *
 * Strings cross as UTF-16 (char16_t); the structs follow the C# declarations in
 * src/FileSystem.cs, src/RecycleBin.cs and src/FileOps.cs as laid out on 64-bit.
 *
 * The bin is kept as Windows keeps it: each disk mount has <mount>/$Recycle.Bin/<SID>/, where a
 * deleted item sits as $R<id><ext> beside its record $I<id><ext> (version 2: size, deletion time,
 * original path). The SID is "S-1-22-1-<uid>". Nothing here writes to standard output.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <locale.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>
#include <wctype.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t HRESULT;
#define S_OK 0
#define E_FAIL ((HRESULT)0x80004005u)
#define E_INVALIDARG ((HRESULT)0x80070057u)
#define E_OUTOFMEMORY ((HRESULT)0x8007000Eu)
#define E_UNEXPECTED ((HRESULT)0x8000FFFFu)
#define HRESULT_FROM_WIN32(x) ((HRESULT)(0x80070000u | ((uint32_t)(x) & 0xFFFFu)))

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_WRITE_PROTECT 19
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_FILENAME_EXCED_RANGE 206

static const char BIN[] = "$Recycle.Bin";

/* ---- UTF-16 <-> UTF-8 ------------------------------------------------------------------- */

static size_t u16len(const char16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* UTF-8 copy of n UTF-16 units; a lone surrogate becomes U+FFFD. malloc'd, or NULL. */
static char *to_utf8(const char16_t *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* UTF-16 copy (NUL-terminated) of a UTF-8 string; a bad byte becomes U+FFFD. *units gets the
 * length without the NUL. malloc'd, or NULL. */
static char16_t *to_utf16(const char *s, size_t *units)
{
    size_t n = strlen(s);
    char16_t *out = malloc((n + 1) * sizeof(char16_t)), *o = out;
    if (!out) return NULL;
    const unsigned char *p = (const unsigned char *)s, *end = p + n;
    while (p < end) {
        uint32_t c = *p;
        int more = c < 0x80 ? 0 : (c & 0xE0) == 0xC0 ? 1 : (c & 0xF0) == 0xE0 ? 2 : (c & 0xF8) == 0xF0 ? 3 : -1;
        if (more < 0 || (size_t)(end - p) <= (size_t)more) { *o++ = 0xFFFD; p++; continue; }
        if (more) c &= 0x3F >> more;
        int ok = 1;
        for (int k = 1; k <= more; k++) {
            if ((p[k] & 0xC0) != 0x80) { ok = 0; break; }
            c = c << 6 | (p[k] & 0x3F);
        }
        static const uint32_t least[] = { 0, 0x80, 0x800, 0x10000 };
        if (!ok || c < least[more] || c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF)) { *o++ = 0xFFFD; p++; continue; }
        p += more + 1;
        if (c >= 0x10000) { c -= 0x10000; *o++ = (char16_t)(0xD800 + (c >> 10)); *o++ = (char16_t)(0xDC00 + (c & 0x3FF)); }
        else *o++ = (char16_t)c;
    }
    *o = 0;
    if (units) *units = (size_t)(o - out);
    return out;
}

/* ---- who and where ------------------------------------------------------------------------ */

static void sid(char *out, size_t size)
{
    snprintf(out, size, "S-1-22-1-%u", (unsigned)getuid());
}

static const char *home(void)
{
    const char *h = getenv("HOME");
    if (h && *h) return h;
    struct passwd *pw = getpwuid(getuid());
    return pw ? pw->pw_dir : NULL;
}

/* A path made absolute against the working folder with ".", ".." and doubled slashes taken
 * out, the way the caller's Path.GetFullPath spells it. malloc'd, or NULL. */
static char *full_path(const char *path)
{
    char cwd[PATH_MAX] = "";
    if (path[0] != '/' && !getcwd(cwd, sizeof cwd)) return NULL;
    size_t n = strlen(cwd) + strlen(path) + 2;
    char *joined = malloc(n), *out = malloc(n + 1);
    if (!joined || !out) { free(joined); free(out); return NULL; }
    snprintf(joined, n, "%s/%s", cwd, path);
    size_t len = 0;
    for (char *seg = strtok(joined, "/"); seg; seg = strtok(NULL, "/")) {
        if (!strcmp(seg, ".")) continue;
        if (!strcmp(seg, "..")) {
            while (len > 0 && out[len - 1] != '/') len--;
            if (len > 0) len--;
            continue;
        }
        out[len++] = '/';
        size_t k = strlen(seg);
        memcpy(out + len, seg, k);
        len += k;
    }
    if (len == 0) out[len++] = '/';
    out[len] = 0;
    free(joined);
    return out;
}

/* ---- mounts ------------------------------------------------------------------------------ */

typedef struct { char *dir; char *type; } Mount;

/* Filesystems that live on a disk: the ones .NET's DriveInfo reports as fixed or removable
 * drives. proc, sysfs, tmpfs, cgroup, devpts and the like are not among them. */
static int disk_type(const char *t)
{
    static const char *const disks[] = {
        "ext2", "ext3", "ext4", "xfs", "btrfs", "jfs", "reiserfs", "f2fs", "nilfs2", "bcachefs",
        "zfs", "vfat", "msdos", "exfat", "ntfs", "ntfs3", "fuseblk", "hfs", "hfsplus", "apfs",
        "ufs", "overlay", "udf", NULL };
    for (int i = 0; disks[i]; i++)
        if (!strcmp(t, disks[i])) return 1;
    return 0;
}

/* /proc/self/mounts writes space, tab, newline and backslash as \ooo. */
static void unescape(char *s)
{
    char *o = s;
    for (char *p = s; *p; ) {
        if (p[0] == '\\' && p[1] >= '0' && p[1] <= '3' && p[2] >= '0' && p[2] <= '7' && p[3] >= '0' && p[3] <= '7') {
            *o++ = (char)((p[1] - '0') * 64 + (p[2] - '0') * 8 + (p[3] - '0'));
            p += 4;
        } else *o++ = *p++;
    }
    *o = 0;
}

static void free_mounts(Mount *m, size_t n)
{
    for (size_t i = 0; i < n; i++) { free(m[i].dir); free(m[i].type); }
    free(m);
}

/* Every mount in the order listed (a later one over the same folder hides an earlier one). */
static Mount *read_mounts(size_t *count)
{
    *count = 0;
    FILE *f = fopen("/proc/self/mounts", "re");
    if (!f) return NULL;
    size_t cap = 32, n = 0;
    Mount *m = malloc(cap * sizeof *m);
    char *line = NULL;
    size_t linecap = 0;
    while (m && getline(&line, &linecap, f) > 0) {
        char *save = NULL;
        char *src = strtok_r(line, " \t\n", &save), *dir = strtok_r(NULL, " \t\n", &save), *type = strtok_r(NULL, " \t\n", &save);
        if (!src || !dir || !type) continue;
        if (n == cap) {
            Mount *bigger = realloc(m, (cap *= 2) * sizeof *m);
            if (!bigger) break;
            m = bigger;
        }
        unescape(dir);
        m[n].dir = strdup(dir);
        m[n].type = strdup(type);
        if (!m[n].dir || !m[n].type) { free(m[n].dir); free(m[n].type); break; }
        n++;
    }
    free(line);
    fclose(f);
    *count = n;
    return m;
}

/* Whether mount folder dir holds path (both real, absolute). */
static int holds(const char *dir, const char *path)
{
    size_t k = strlen(dir);
    if (k == 1 && dir[0] == '/') return 1;
    return !strncmp(dir, path, k) && (path[k] == '/' || path[k] == 0);
}

/* The mount a real path is on: the longest mount folder holding it, the last listed on a tie. */
static const Mount *mount_of(const Mount *m, size_t n, const char *real)
{
    const Mount *best = NULL;
    for (size_t i = 0; i < n; i++)
        if (holds(m[i].dir, real) && (!best || strlen(m[i].dir) >= strlen(best->dir))) best = &m[i];
    return best;
}

/* Whether m[i] is the one in force at its folder and is on a disk. */
static int disk_mount(const Mount *m, size_t n, size_t i)
{
    for (size_t j = i + 1; j < n; j++)
        if (!strcmp(m[j].dir, m[i].dir)) return 0;
    return disk_type(m[i].type);
}

/* <mount>/$Recycle.Bin/<SID>, malloc'd. */
static char *bin_of(const char *mountdir)
{
    char s[64];
    sid(s, sizeof s);
    size_t n = strlen(mountdir) + sizeof BIN + strlen(s) + 3;
    char *out = malloc(n);
    if (out) snprintf(out, n, "%s/%s/%s", strcmp(mountdir, "/") ? mountdir : "", BIN, s);
    return out;
}

/* ---- walking ------------------------------------------------------------------------------ */

static __thread int64_t walk_bytes;
static __thread int walk_failed;

static int add_size(const char *p, const struct stat *st, int flag, struct FTW *w)
{
    (void)p; (void)w;
    if (flag == FTW_F || flag == FTW_SL || flag == FTW_SLN) walk_bytes += st->st_size;
    return 0;
}

/* What an item takes: a file's length, a folder's files added up (links not followed). */
static int64_t size_of(const char *path)
{
    struct stat st;
    if (lstat(path, &st)) return 0;
    if (!S_ISDIR(st.st_mode)) return st.st_size;
    walk_bytes = 0;
    nftw(path, add_size, 32, FTW_PHYS);
    return walk_bytes;
}

static int remove_one(const char *p, const struct stat *st, int flag, struct FTW *w)
{
    (void)st; (void)flag; (void)w;
    if (remove(p) && errno != ENOENT && !walk_failed) walk_failed = errno;
    return 0;
}

/* Removes a file or a whole folder; 0, or the first errno met. */
static int remove_all(const char *path)
{
    walk_failed = 0;
    struct stat st;
    if (lstat(path, &st)) return errno == ENOENT ? 0 : errno;
    if (!S_ISDIR(st.st_mode)) return remove(path) ? errno : 0;
    nftw(path, remove_one, 32, FTW_PHYS | FTW_DEPTH);
    return walk_failed;
}

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return ERROR_FILE_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case EROFS: return ERROR_WRITE_PROTECT;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EBUSY: return ERROR_SHARING_VIOLATION;
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_GEN_FAILURE;
    }
}

/* ---- records ------------------------------------------------------------------------------ */

static void put64(unsigned char *p, int64_t v)
{
    for (int i = 0; i < 8; i++) p[i] = (unsigned char)((uint64_t)v >> (8 * i));
}

static int64_t get64(const unsigned char *p)
{
    uint64_t v = 0;
    for (int i = 7; i >= 0; i--) v = v << 8 | p[i];
    return (int64_t)v;
}

/* Now as a FILETIME: 100-ns ticks since 1601-01-01 UTC. */
static int64_t filetime_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return ((int64_t)ts.tv_sec + 11644473600LL) * 10000000LL + ts.tv_nsec / 100;
}

/* Writes a version-2 $I record; 0 or an errno. */
static int write_record(const char *file, const char *original, int64_t size)
{
    size_t units;
    char16_t *name = to_utf16(original, &units);
    if (!name) return ENOMEM;
    size_t total = 28 + (units + 1) * 2;
    unsigned char *buf = calloc(1, total);
    if (!buf) { free(name); return ENOMEM; }
    put64(buf, 2);
    put64(buf + 8, size);
    put64(buf + 16, filetime_now());
    uint32_t chars = (uint32_t)(units + 1);
    for (int i = 0; i < 4; i++) buf[24 + i] = (unsigned char)(chars >> (8 * i));
    for (size_t i = 0; i <= units; i++) { buf[28 + 2 * i] = (unsigned char)name[i]; buf[29 + 2 * i] = (unsigned char)(name[i] >> 8); }
    free(name);
    int err = 0, fd = open(file, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600);
    if (fd < 0) err = errno;
    else {
        for (size_t done = 0; done < total && !err; ) {
            ssize_t w = write(fd, buf + done, total - done);
            if (w < 0) { if (errno != EINTR) err = errno; }
            else done += (size_t)w;
        }
        if (close(fd) && !err) err = errno;
        if (err) unlink(file);
    }
    free(buf);
    return err;
}

/* The size a record gives, or -1 when it isn't a record. */
static int64_t record_size(const char *file)
{
    unsigned char head[16];
    int fd = open(file, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return -1;
    ssize_t r = read(fd, head, sizeof head);
    close(fd);
    if (r != (ssize_t)sizeof head) return -1;
    int64_t version = get64(head);
    return version == 1 || version == 2 ? get64(head + 8) : -1;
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

/* The folder's path, malloc'd (the caller frees it with FreeCoTaskMem, which is free() here). */
EXPORT HRESULT SHGetKnownFolderPath(const GUID *rfid, uint32_t flags, void *token, char16_t **path)
{
    (void)flags; (void)token;
    if (!path) return E_INVALIDARG;
    *path = NULL;
    if (!rfid) return E_INVALIDARG;
    const char *name = NULL;
    for (size_t i = 0; i < sizeof known / sizeof known[0]; i++)
        if (!memcmp(&known[i].id, rfid, sizeof(GUID))) name = known[i].folder;
    if (!name) return E_INVALIDARG;
    const char *h = home();
    if (!h || !*h) return E_FAIL;
    char buf[PATH_MAX];
    if (snprintf(buf, sizeof buf, "%s%s%s", h, h[strlen(h) - 1] == '/' ? "" : "/", name) >= (int)sizeof buf)
        return HRESULT_FROM_WIN32(ERROR_FILENAME_EXCED_RANGE);
    struct stat st;
    if (stat(buf, &st) || !S_ISDIR(st.st_mode)) return HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND);
    *path = to_utf16(buf, NULL);
    return *path ? S_OK : E_OUTOFMEMORY;
}

/* ---- SHGetFileInfoW ------------------------------------------------------------------------ */

typedef struct {
    void *hIcon;
    int32_t iIcon;
    uint32_t dwAttributes;
    char16_t szDisplayName[260];
    char16_t szTypeName[80];
} SHFILEINFOW;

#define SHGFI_USEFILEATTRIBUTES 0x10u
#define SHGFI_TYPENAME 0x400u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u

/* Upper case as Windows shows an extension, whatever its script. */
static locale_t utf8_ctype;
static pthread_once_t utf8_once = PTHREAD_ONCE_INIT;
static void load_utf8(void) { utf8_ctype = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0); }

static char16_t upper(char16_t c)
{
    if (c < 0x80) return (c >= 'a' && c <= 'z') ? (char16_t)(c - 32) : c;
    if (c >= 0xD800 && c <= 0xDFFF) return c;
    pthread_once(&utf8_once, load_utf8);
    locale_t utf8 = utf8_ctype;
    if (!utf8) return c;
    wint_t u = towupper_l((wint_t)c, utf8);
    return u <= 0xFFFF ? (char16_t)u : c;
}

/* Only the type name, answered from the name and attributes alone (SHGFI_USEFILEATTRIBUTES):
 * the names Windows gives when no program has registered the type. */
EXPORT uintptr_t SHGetFileInfoW(const char16_t *path, uint32_t attributes, SHFILEINFOW *info, uint32_t size, uint32_t flags)
{
    if (!path || !info || size < sizeof(SHFILEINFOW)) return 0;
    if ((flags & (SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES)) != (SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES)) return 0;
    char16_t *out = info->szTypeName;
    const size_t cap = sizeof info->szTypeName / sizeof(char16_t) - 1;
    size_t n = 0;
    if (attributes & FILE_ATTRIBUTE_DIRECTORY) {
        for (const char *s = "File folder"; *s; s++) out[n++] = (char16_t)*s;
    } else {
        const char16_t *name = path, *dot = NULL;
        for (const char16_t *p = path; *p; p++)
            if (*p == '/' || *p == '\\') name = p + 1;
        for (const char16_t *p = name; *p; p++)
            if (*p == '.') dot = p;
        if (dot && dot[1]) {
            for (const char16_t *p = dot + 1; *p && n < cap - 5; p++) out[n++] = upper(*p);
            out[n++] = ' ';
        }
        for (const char *s = "File"; *s && n < cap; s++) out[n++] = (char16_t)*s;
    }
    out[n] = 0;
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

/* Six random capitals and digits. */
static void new_id(char out[7])
{
    static const char set[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    unsigned char r[6];
    if (getrandom(r, sizeof r, 0) != (ssize_t)sizeof r)
        for (int i = 0; i < 6; i++) r[i] = (unsigned char)(rand() ^ (int)clock());
    for (int i = 0; i < 6; i++) out[i] = set[r[i] % 36];
    out[6] = 0;
}

/* Makes a folder if it's missing; 0 or an errno. */
static int ensure_dir(const char *dir, mode_t mode)
{
    if (!mkdir(dir, mode)) { chmod(dir, mode); return 0; }
    struct stat st;
    if (errno == EEXIST && !stat(dir, &st) && S_ISDIR(st.st_mode)) return 0;
    return errno == EEXIST ? ENOTDIR : errno;
}

/* Moves one item into the bin of its mount and writes its record; 0 or a Win32 error. */
static int recycle(const char *given, const Mount *mounts, size_t nmounts)
{
    int err = 0;
    char *full = full_path(given), *parent = NULL, *real = NULL, *bin = NULL, *item = NULL, *record = NULL;
    if (!full) { err = ENOMEM; goto done; }
    const char *base = strrchr(full, '/') + 1;
    if (!*base) { err = EBUSY; goto done; }  /* the root of everything */
    struct stat st;
    if (lstat(full, &st)) { err = errno; goto done; }

    /* The mount is found from the real folder the item sits in (the item itself may be a link,
     * which goes to the bin as a link). */
    parent = strndup(full, (size_t)(base - full - 1 > 0 ? base - full - 1 : 1));
    char resolved[PATH_MAX];
    if (!parent || !realpath(parent, resolved)) { err = parent ? errno : ENOMEM; goto done; }
    size_t rn = strlen(resolved) + strlen(base) + 2;
    if (!(real = malloc(rn))) { err = ENOMEM; goto done; }
    snprintf(real, rn, "%s/%s", strcmp(resolved, "/") ? resolved : "", base);
    const Mount *m = mount_of(mounts, nmounts, real);
    if (!m || !disk_type(m->type)) {
        fprintf(stderr, "shell32: %s is on %s, which has no Recycle Bin\n", full, m ? m->type : "no mount");
        free(full); free(parent); free(real);
        return ERROR_NOT_SUPPORTED;
    }
    if (!strcmp(m->dir, real)) { err = EBUSY; goto done; }  /* a mount itself */

    if (!(bin = bin_of(m->dir))) { err = ENOMEM; goto done; }
    char *slash = strrchr(bin, '/');
    *slash = 0;
    err = ensure_dir(bin, 01777);
    *slash = '/';
    if (!err) err = ensure_dir(bin, 0700);
    if (err) goto done;

    /* Windows keeps the extension, so the bin's own listing still shows what a thing is. */
    const char *dot = strrchr(base, '.');
    const char *ext = dot && strlen(dot) <= 64 ? dot : "";
    size_t pn = strlen(bin) + strlen(ext) + 12;
    item = malloc(pn);
    record = malloc(pn);
    if (!item || !record) { err = ENOMEM; goto done; }
    int64_t size = size_of(real);
    for (int tries = 0; ; tries++) {
        char id[7];
        new_id(id);
        snprintf(item, pn, "%s/$R%s%s", bin, id, ext);
        snprintf(record, pn, "%s/$I%s%s", bin, id, ext);
        struct stat taken;
        if (!lstat(item, &taken) || !lstat(record, &taken)) {
            if (tries < 100) continue;
            err = EEXIST; goto done;
        }
        if (!renameat2(AT_FDCWD, real, AT_FDCWD, item, RENAME_NOREPLACE)) break;
        if (errno == EEXIST && tries < 100) continue;
        if (errno == EINVAL || errno == ENOSYS) {  /* no RENAME_NOREPLACE on this filesystem */
            if (!rename(real, item)) break;
        }
        err = errno;
        goto done;
    }
    if ((err = write_record(record, full, size))) {
        if (rename(item, real)) fprintf(stderr, "shell32: %s was left in the bin as %s\n", full, item);
    }

done:
    if (err) fprintf(stderr, "shell32: can't move %s to the Recycle Bin: %s\n", full ? full : given, strerror(err));
    free(full); free(parent); free(real); free(bin); free(item); free(record);
    return err ? win32_error(err) : 0;
}

EXPORT int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (!op || !op->pFrom) return ERROR_INVALID_PARAMETER;
    op->fAnyOperationsAborted = 0;
    op->hNameMappings = NULL;
    /* Deleting to the bin is all Bridge asks of it; a delete for good or a copy isn't here. */
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO)) return ERROR_NOT_SUPPORTED;

    /* Every item is checked before any moves, so a missing one doesn't leave half a batch. */
    int err = 0;
    for (const char16_t *p = op->pFrom; *p && !err; p += u16len(p) + 1) {
        char *path = to_utf8(p, u16len(p));
        struct stat st;
        if (!path) err = ERROR_NOT_ENOUGH_MEMORY;
        else if (lstat(path, &st)) {
            fprintf(stderr, "shell32: can't move %s to the Recycle Bin: %s\n", path, strerror(errno));
            err = win32_error(errno);
        }
        free(path);
    }
    if (err) return err;

    size_t nmounts;
    Mount *mounts = read_mounts(&nmounts);
    if (!mounts) return ERROR_GEN_FAILURE;
    for (const char16_t *p = op->pFrom; *p && !err; p += u16len(p) + 1) {
        char *path = to_utf8(p, u16len(p));
        err = path ? recycle(path, mounts, nmounts) : ERROR_NOT_ENOUGH_MEMORY;
        free(path);
    }
    free_mounts(mounts, nmounts);
    return err;
}

/* ---- SHQueryRecycleBinW / SHEmptyRecycleBinW ----------------------------------------------- */

typedef struct { int32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

/* The bins to look at: the one of root's mount, or those of every disk mount. Calls visit for
 * each that exists; returns 0 or an errno for a root that can't be resolved. */
static int each_bin(const char16_t *root, void (*visit)(const char *bin, void *ctx), void *ctx)
{
    size_t n;
    Mount *m = read_mounts(&n);
    if (!m) return errno ? errno : EIO;
    int err = 0;
    if (root && *root) {
        char *r = to_utf8(root, u16len(root)), real[PATH_MAX];
        if (!r) err = ENOMEM;
        else if (!realpath(r, real)) err = errno;
        else {
            const Mount *at = mount_of(m, n, real);
            char *bin = at && disk_type(at->type) ? bin_of(at->dir) : NULL;
            if (bin) visit(bin, ctx);
            free(bin);
        }
        free(r);
    } else {
        for (size_t i = 0; i < n; i++) {
            if (!disk_mount(m, n, i)) continue;
            char *bin = bin_of(m[i].dir);
            if (bin) visit(bin, ctx);
            free(bin);
        }
    }
    free_mounts(m, n);
    return err;
}

static void count_bin(const char *bin, void *ctx)
{
    SHQUERYRBINFO *info = ctx;
    DIR *d = opendir(bin);
    if (!d) return;
    for (struct dirent *e; (e = readdir(d)); ) {
        if (strncmp(e->d_name, "$I", 2)) continue;
        size_t n = strlen(bin) + strlen(e->d_name) + 2;
        char *rec = malloc(n), *item = malloc(n);
        if (rec && item) {
            snprintf(rec, n, "%s/%s", bin, e->d_name);
            snprintf(item, n, "%s/$R%s", bin, e->d_name + 2);
            struct stat st;
            int64_t size = record_size(rec);
            /* A record without its item, or that can't be read, isn't an item in the bin. */
            if (size >= 0 && !lstat(item, &st)) { info->i64NumItems++; info->i64Size += size; }
        }
        free(rec);
        free(item);
    }
    closedir(d);
}

EXPORT HRESULT SHQueryRecycleBinW(const char16_t *root, SHQUERYRBINFO *info)
{
    if (!info || info->cbSize < (int32_t)sizeof(SHQUERYRBINFO)) return E_INVALIDARG;
    info->i64Size = 0;
    info->i64NumItems = 0;
    int err = each_bin(root, count_bin, info);
    return err ? HRESULT_FROM_WIN32(win32_error(err)) : S_OK;
}

typedef struct { int found; int failed; } Emptying;

static void empty_bin(const char *bin, void *ctx)
{
    Emptying *e = ctx;
    DIR *d = opendir(bin);
    if (!d) return;
    for (struct dirent *de; (de = readdir(d)); ) {
        if (!strcmp(de->d_name, ".") || !strcmp(de->d_name, "..")) continue;
        e->found++;
        size_t n = strlen(bin) + strlen(de->d_name) + 2;
        char *p = malloc(n);
        if (!p) { if (!e->failed) e->failed = ENOMEM; continue; }
        snprintf(p, n, "%s/%s", bin, de->d_name);
        int err = remove_all(p);
        if (err) {
            fprintf(stderr, "shell32: can't empty %s: %s\n", p, strerror(err));
            if (!e->failed) e->failed = err;
        }
        free(p);
    }
    closedir(d);
}

/* Items and records go for good. Already empty is E_UNEXPECTED, as on Windows. */
EXPORT HRESULT SHEmptyRecycleBinW(void *hwnd, const char16_t *root, uint32_t flags)
{
    (void)hwnd; (void)flags;
    Emptying e = { 0, 0 };
    int err = each_bin(root, empty_bin, &e);
    if (err) return HRESULT_FROM_WIN32(win32_error(err));
    if (e.failed) return HRESULT_FROM_WIN32(win32_error(e.failed));
    return e.found ? S_OK : E_UNEXPECTED;
}

/* ---- SHOpenWithDialog ---------------------------------------------------------------------- */

typedef struct {
    const char16_t *pcszFile;
    const char16_t *pcszClass;
    uint32_t oaifInFlags;
} OPENASINFO;

/* No dialog to show here: says what it was asked to offer, on standard error. */
EXPORT HRESULT SHOpenWithDialog(void *hwnd, const OPENASINFO *info)
{
    (void)hwnd;
    if (!info || !info->pcszFile) return E_INVALIDARG;
    char *path = to_utf8(info->pcszFile, u16len(info->pcszFile));
    if (!path) return E_OUTOFMEMORY;
    fprintf(stderr, "open with: %s\n", path);
    fflush(stderr);
    free(path);
    return S_OK;
}
