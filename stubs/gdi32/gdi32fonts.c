/*
 * gdi32fonts.c - stand-in for the two gdi32.dll font calls that
 * TXReplaceContainer (src/SignatureMessageServer/Server.TextControl.cs) makes:
 * AddFontResourceEx and RemoveFontResourceEx. Mono maps gdi32 to libgdiplus,
 * which lacks them; the exe's config maps "gdi32.dll" to libgdi32fonts.so.
 * A font file becomes an application font of fontconfig's current config,
 * where libgdiplus (which draws through fontconfig) finds it.
 *
 * AddFontResourceEx(file, fl, res): number of font faces added, 0 when the
 *   file is missing or holds no font. Adding a file again counts a reference
 *   (as Windows does) and answers the same number.
 * RemoveFontResourceEx(file, fl, res): 1 when the file was added here, else 0.
 *   Fontconfig cannot drop a single application font, so the application set
 *   is cleared and rebuilt from the files still added.
 * '\' in names counts as '/'; fl and res are ignored (fonts are process-private).
 */
#define _POSIX_C_SOURCE 200809L
#include <fontconfig/fontconfig.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *file; int faces, refs; } Added;

static Added *added;
static int nadded;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static int appfonts(FcConfig *config)
{
    FcFontSet *set = FcConfigGetFonts(config, FcSetApplication);
    return set ? set->nfont : 0;
}

static char *unixpath(const char *name)
{
    char *s = strdup(name);
    for (char *p = s; p && *p; p++) if (*p == '\\') *p = '/';
    return s;
}

static int lookup(const char *file)
{
    for (int i = 0; i < nadded; i++) if (!strcmp(added[i].file, file)) return i;
    return -1;
}

int AddFontResourceEx(const char *name, unsigned int fl, void *res)
{
    (void)fl; (void)res;
    char *file = name && *name ? unixpath(name) : NULL;
    if (!file) return 0;
    pthread_mutex_lock(&mu);
    int i = lookup(file), faces = 0;
    if (i >= 0) {
        added[i].refs++;
        faces = added[i].faces;
    } else {
        FcConfig *config = FcConfigGetCurrent();
        int before = appfonts(config);
        FcConfigAppFontAddFile(config, (const FcChar8 *)file);
        faces = appfonts(config) - before;
        Added *n = faces > 0 ? realloc(added, (nadded + 1) * sizeof *added) : NULL;
        if (n) {
            added = n;
            added[nadded++] = (Added){ file, faces, 1 };
            file = NULL;
        }
    }
    pthread_mutex_unlock(&mu);
    free(file);
    return faces;
}

int RemoveFontResourceEx(const char *name, unsigned int fl, void *res)
{
    (void)fl; (void)res;
    char *file = name && *name ? unixpath(name) : NULL;
    if (!file) return 0;
    pthread_mutex_lock(&mu);
    int i = lookup(file);
    if (i >= 0 && --added[i].refs == 0) {
        free(added[i].file);
        memmove(&added[i], &added[i + 1], (nadded - i - 1) * sizeof *added);
        nadded--;
        FcConfig *config = FcConfigGetCurrent();
        FcConfigAppFontClear(config);
        for (int j = 0; j < nadded; j++) FcConfigAppFontAddFile(config, (const FcChar8 *)added[j].file);
    }
    pthread_mutex_unlock(&mu);
    free(file);
    return i >= 0;
}
