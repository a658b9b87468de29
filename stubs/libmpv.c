/* libmpv-2.dll here: Debian's libmpv.so.2 (package libmpv2) under the Windows DLL's name.
   Every call but mpv_create resolves straight to libmpv.so.2, this file's dependency.
   mpv_create also picks mpv's x11 output: probing its GPU outputs under Xvfb ends in the DRM
   one, which in mpv 0.35 closes file descriptor 0 when it fails, and Mono aborts at the next
   file it opens. On Windows mpv's own libmpv-2.dll stands beside IxlaVo.exe instead. */
#include <dlfcn.h>
#include <stddef.h>

int mpv_set_option_string(void *h, const char *name, const char *value);

void *mpv_create(void)
{
    void *lib = dlopen("libmpv.so.2", RTLD_NOW);
    void *(*create)(void) = lib ? (void *(*)(void))dlsym(lib, "mpv_create") : NULL;
    void *h = create ? create() : NULL;
    if (h) mpv_set_option_string(h, "vo", "x11");
    return h;
}
