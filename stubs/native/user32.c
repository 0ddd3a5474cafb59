/* Stand-in for Windows' user32.dll (GetForegroundWindow and GetWindowThreadProcessId only), built as
 * libuser32.so for Mono. There is no Windows desktop here: the foreground window belongs to the
 * process id that the tester writes to $SELLELIA_STUB_DATA/foreground.txt (default
 * /tmp/sellelia-stubs); an empty or missing file, or 0, means the desktop has the focus. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static uint32_t foreground_process(void)
{
    const char *dir = getenv("SELLELIA_STUB_DATA");
    char path[4096];
    snprintf(path, sizeof path, "%s/foreground.txt", dir && *dir ? dir : "/tmp/sellelia-stubs");
    FILE *file = fopen(path, "r");
    unsigned long pid = 0;
    if (file) { if (fscanf(file, "%lu", &pid) != 1) pid = 0; fclose(file); }
    return (uint32_t)pid;
}

/* The window handle is the process id itself, so a handle names its owner. */
void *GetForegroundWindow(void) { return (void *)(uintptr_t)foreground_process(); }

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    if (process_id) *process_id = (uint32_t)(uintptr_t)window;
    return window ? 1 : 0;
}
