/*
 * Stand-in for the handheld's coredll.dll (Windows CE kernel/user library), for the calls the
 * program reaches on this host: the tray icon's GetModuleHandleW and LoadIcon (gsForm_Load).
 * This host has no module resources, so LoadIcon finds no icon and returns NULL, as the device
 * does for a missing resource; the tray icon then falls back to the main form's icon.
 * Built into build/libcoredll.so, where Mono finds it for [DllImport("coredll.dll")].
 */
#include <stddef.h>
#include <dlfcn.h>

/* The module handle of the running program (NULL name) or of a loaded library. */
void *GetModuleHandleW(const void *moduleName)
{
    if (moduleName == NULL)
        return dlopen(NULL, RTLD_LAZY);
    return NULL;
}

void *LoadIcon(void *hInstance, unsigned int iconName)
{
    (void)hInstance;
    (void)iconName;
    return NULL;
}
