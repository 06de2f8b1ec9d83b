/*
 * Stand-in, preloaded with LD_PRELOAD (see README): two pieces that the installer needs under
 * Mono on Linux and that Linux lacks.
 * 1. kernel32's LoadLibrary, which Mono looks for inside the runtime and does not find there:
 *    it loads the library with dlopen; the Universal CRT's api-set names (api-ms-win-crt-...)
 *    stand for the C runtime, which here is this machine's C library.
 * 2. Private fonts for libgdiplus: it hands a font collection's FcConfig to Pango before any
 *    font is added, and Pango never sees the fonts added later. The map of each config is
 *    remembered, and told of the change after each font that is added to that config.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    if (strncmp(name, "api-ms-win-crt-", 15) == 0)
        name = "libc.so.6";
    return dlopen(name, RTLD_NOW);
}

#define MAX_MAPS 64
static struct { void *map, *config; } maps[MAX_MAPS];
static int map_count;

void pango_fc_font_map_set_config(void *map, void *config)
{
    void (*real)(void *, void *) = dlsym(RTLD_NEXT, "pango_fc_font_map_set_config");
    int i;
    real(map, config);
    for (i = 0; i < map_count && maps[i].map != map; i++)
        ;
    if (i == MAX_MAPS)
        return;
    if (i == map_count)
        map_count++;
    maps[i].map = map;
    maps[i].config = config;
}

int FcConfigAppFontAddFile(void *config, const unsigned char *file)
{
    int (*real)(void *, const unsigned char *) = dlsym(RTLD_NEXT, "FcConfigAppFontAddFile");
    void (*changed)(void *) = dlsym(RTLD_DEFAULT, "pango_fc_font_map_config_changed");
    int added = real(config, file);
    for (int i = 0; i < map_count; i++)
        if (maps[i].config == config && changed)
            changed(maps[i].map);
    return added;
}
