/*
 * Stand-in for the four Windows kernel32 calls that SumoCore.LoadCore makes through
 * NativeMethods (LoadLibrary, GetProcAddress, FreeLibrary, SetErrorMode), over dlopen, dlsym
 * and dlclose. Mono sends "kernel32.dll" here through the dllmap in SumoCmd's App.config; the
 * SumoCmd build makes it into libkernel32.so next to SumoCmd.exe on hosts other than Windows.
 */
#include <dlfcn.h>

static unsigned int error_mode = 0;

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
