/*
 * Stand-in for the Windows user32 entries that Mono on Linux lacks and the GUI calls
 * (003_daltavel). veltanex-gui.exe.config maps them here with Mono's <dllmap>.
 *
 * RegisterWindowMessage: the same name gives the same message id, in the range Windows uses
 * for registered messages (0xC000-0xFFFF). The ids are kept per process.
 */
#include <stdlib.h>
#include <string.h>

static char *names[0x4000];
static unsigned int count;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int i;
    if (name == NULL || *name == '\0')
        return 0;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return 0xC000 + i;
    if (count == sizeof(names) / sizeof(names[0]))
        return 0;
    names[count] = strdup(name);
    return 0xC000 + count++;
}
