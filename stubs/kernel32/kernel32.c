/* Stand-in for what kernel32.dll's LoadLibrary, GetProcAddress and FreeLibrary do on Windows, for
 * programs run under Mono: their .config maps kernel32.dll to this library, which hands on to
 * dlopen, dlsym and dlclose. ELF symbol names can't hold '@', so a stdcall-decorated name that is
 * not found as given (_Name@8) is looked up as Name. */
#include <dlfcn.h>
#include <stddef.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *procName)
{
    void *proc = dlsym(module, procName);
    const char *at = strrchr(procName, '@');
    if (proc == NULL && procName[0] == '_' && at != NULL)
    {
        char name[256];
        size_t length = (size_t)(at - procName) - 1;
        if (length >= sizeof(name)) return NULL;
        memcpy(name, procName + 1, length);
        name[length] = '\0';
        proc = dlsym(module, name);
    }
    return proc;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
