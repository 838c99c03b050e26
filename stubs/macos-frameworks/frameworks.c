/* Stand-in for macOS's IOKit and CoreFoundation frameworks on Linux: only the four functions that
   MacScreenWakeLock calls. It keeps a table of held display-sleep assertions; nothing else of
   macOS's power management is modelled. install.sh builds it at the paths the DllImports name. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ASSERTIONS 64
static char *held[MAX_ASSERTIONS + 1];

void *CFStringCreateWithCString(void *allocator, const char *cStr, int encoding)
{
    (void)allocator; (void)encoding;
    return cStr ? strdup(cStr) : NULL;
}

void CFRelease(void *cf) { free(cf); }

int IOPMAssertionCreateWithName(void *type, uint32_t level, void *reason, uint32_t *id)
{
    if (!type || !id) return -1;
    for (uint32_t i = 1; i <= MAX_ASSERTIONS; i++) {
        if (held[i]) continue;
        held[i] = strdup((const char *)type);
        *id = i;
        fprintf(stderr, "[IOKit stand-in] assertion %u: %s level %u (%s)\n", i, held[i], level,
                reason ? (const char *)reason : "");
        return 0;
    }
    return -1;
}

int IOPMAssertionRelease(uint32_t id)
{
    if (id == 0 || id > MAX_ASSERTIONS || !held[id]) return -1;
    free(held[id]);
    held[id] = NULL;
    fprintf(stderr, "[IOKit stand-in] assertion %u released\n", id);
    return 0;
}
