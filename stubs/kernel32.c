/* Stand-in for the Windows library kernel32.dll, built as libkernel32.so so that ZenreRel runs
 * under Mono on Linux, which has no Windows API. Only the call made on the start path is here. */
#define _GNU_SOURCE
#include <dlfcn.h>

/* The handle of a module already loaded into this process, or of the program itself for null.
 * Mono passes the name as UTF-8 (the import has no CharSet, so it is marshalled as ANSI). */
void *GetModuleHandle(const char *name)
{
    void *h = dlopen(name, RTLD_LAZY | RTLD_NOLOAD);
    if (h) dlclose(h); /* NOLOAD added a reference; the module stays loaded by its owner */
    return h;
}
