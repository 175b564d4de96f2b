/* Stands in for two Windows calls under Mono (mapped by <dllmap>, written by stubs/prepare):
 *   winspool.drv!SetDefaultPrinter  - makes a printer of the list $TAXAUTODOWN_PRINTERS the default
 *                                     (its line gets the leading '*'); false when it is not in the list.
 *   kernel32.dll!SetThreadExecutionState - keeps the calling thread's state, returns its previous one. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

int SetDefaultPrinter(const char *name)
{
    const char *path = getenv("TAXAUTODOWN_PRINTERS");
    char lines[64][256];
    int n = 0, found = 0;
    FILE *f;
    if (!path || !name || !(f = fopen(path, "r"))) return 0;
    while (n < 64 && fgets(lines[n], sizeof lines[n], f)) {
        char *s = lines[n];
        s[strcspn(s, "\r\n")] = 0;
        if (s[0] != '#' && !strcmp(s[0] == '*' ? s + 1 : s, name)) found = 1;
        n++;
    }
    fclose(f);
    if (!found || !(f = fopen(path, "w"))) return 0;
    for (int i = 0; i < n; i++) {
        char *s = lines[i];
        if (s[0] == '#' || !s[0]) { fprintf(f, "%s\n", s); continue; }
        if (s[0] == '*') s++;
        fprintf(f, "%s%s\n", strcmp(s, name) ? "" : "*", s);
    }
    fclose(f);
    return 1;
}

static _Thread_local uint32_t state = 0x80000000u; /* ES_CONTINUOUS, per thread as on Windows */

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    state = flags;
    return previous;
}
