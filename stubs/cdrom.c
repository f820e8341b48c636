/* Stand-in for Windows' kernel32 and a CD drive, preloaded into mono by stubs/cdrom: the folder
   $CDROM_DRIVE is a CD drive that holds the disc image $CDROM_IMAGE. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>

void *mono_get_corlib(void);
void *mono_method_desc_new(const char *name, int include_namespace);
void *mono_method_desc_search_in_image(void *desc, void *image);
void *mono_domain_get(void);
void *mono_string_new(void *domain, const char *text);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

/* The image's size in 2048-byte blocks when path is the drive's folder, else -1. */
static long disc_blocks(const char *path)
{
  const char *drive = getenv("CDROM_DRIVE"), *image = getenv("CDROM_IMAGE");
  struct stat st;
  size_t n = drive ? strlen(drive) : 0;
  if (!n || !image || strncmp(path, drive, n) || (path[n] && strcmp(path + n, "/")))
    return -1;
  return stat(image, &st) ? 0 : st.st_size / 2048;
}

/* The real fn, then for the drive's folder: read only, nothing free, the image's size. */
#define DISC_STAT(fn, flags, more) \
  int fn(const char *path, struct fn *buf) \
  { \
    int (*real)(const char *, struct fn *) = dlsym(RTLD_NEXT, #fn); \
    int r = real(path, buf); \
    long blocks = disc_blocks(path); \
    if (r == 0 && blocks >= 0) \
    { \
      buf->f_bsize = buf->f_frsize = 2048; \
      buf->f_blocks = blocks; \
      buf->f_bfree = buf->f_bavail = 0; \
      buf->flags |= ST_RDONLY; \
      more; \
    } \
    return r; \
  }
DISC_STAT(statfs, f_flags, buf->f_type = 0x9660)
DISC_STAT(statvfs, f_flag, )

/* For \\.\ and the drive's folder, the image opened for reading by Mono; else INVALID_HANDLE_VALUE. */
void *CreateFile(const char *name, unsigned access, unsigned share, void *security,
                 unsigned disposition, unsigned flags, void *template_file)
{
  if (strncmp(name, "\\\\.\\", 4) || disc_blocks(name + 4) < 0)
    return (void *)-1;
  void *open = mono_method_desc_search_in_image(mono_method_desc_new("System.IO.MonoIO:Open(string,"
    "System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)",
    1), mono_get_corlib());
  int mode = 3, read = 1, options = 0, error = 0; /* FileMode.Open, FileAccess.Read, FileShare.Read */
  void *args[] = { mono_string_new(mono_domain_get(), getenv("CDROM_IMAGE")), &mode, &read, &read, &options, &error };
  return *(void **)mono_object_unbox(mono_runtime_invoke(open, NULL, args, NULL));
}
