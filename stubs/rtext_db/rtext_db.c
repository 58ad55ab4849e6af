/*
 * rtext_db.c - stand-in for rtext_db.dll, the native data library of the
 * practice software, as declared in RtextDbInterop
 * (src/SignatureMessageServer/RtextDbInterop.cs) and
 * called by GalvoTix.JalririaClassHandler. Built as librtext_db.so; the exe's
 * config maps "rtext_db.dll" to it. Strings are UTF-8; BOOL results are int 0/1.
 *
 * Data: OpenDB(folder) reads <folder>/praxis.txt ('\' in paths counts as '/').
 * One "Key=Value" per line: the key (case-insensitive) ends at the first '=',
 * the value is the rest of the line as written (it may contain '='; only a
 * trailing CR is dropped). Empty lines and lines starting '#' or ';' are skipped.
 *
 *   [Praxis]
 *   Aktuell=1                 index of the current patient (PatSuchen)
 *   Drucker=PDF               GetDruckerName
 *   Schacht1=... Schacht2=... GetDruckerSchacht1 / GetDruckerSchacht2
 *   Duplex=0                  GetDruckerDuplex (0 or 1)
 *
 *   [Patient 1]               one section per patient index (a repeated
 *                             section adds to the same patient)
 *   Name= Vorname= GebDatum= Email=   GetPatient, PatSuchen, GetEmailAddresse
 *   Token=$NAME$              a text token: any text (trimmed), see variablen.txt
 *   Typ=0                     its text type as GetText answers it (default 0)
 *   Text=Mustermann           its value; each further Text= line adds a line
 *   Kartei=Datum;Zeit;Kuerzel chart entry, its text in Text= lines
 *                             (AddKarteiEintrag appends "[Patient n]" + these)
 *   [Textbausteine]
 *   Block=Gruss               a named text block (GetTextBlock), any section
 *   Text=...                  its lines
 *
 * Text= continues the Token, Block or Kartei started last in the section;
 * lines are joined with "\n". Tokens under [Praxis] serve every patient
 * (the patient's own token wins). Document names go to <folder>/Dokumente/
 * and <folder>/DMArchiv/ (created when a name is made).
 *
 * CloseDB frees the data and forgets the folder, as a failed OpenDB does:
 * later calls answer nothing until the next OpenDB. Calls are serialised
 * by a mutex.
 */
#define _POSIX_C_SOURCE 200809L
#include <limits.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define NAMECAP 1024      /* PatSuchen buffers hold 0x400; used for all names */
#define TEXTCAP 600000    /* GetText buffer */
#define BLOCKCAP 1000000  /* GetTextBlock buffer */
#define DOCCAP 60000      /* document name and chart text buffers */
#define PRAXIS INT_MIN    /* section [Praxis] */
#define OTHER (INT_MIN + 1) /* any other section, e.g. [Textbausteine] */

/* kind: 'P' patient, 'F' field, 'T' token, 'B' text block, 'K' chart entry */
typedef struct { int pat; char kind; char *key, *val; int type, lines; } Item;

static Item *items;
static int nitems;
static int loaded;            /* data in memory */
static char folder[4096];     /* folder of the open database ("" when closed) */
static int datapat = PRAXIS;  /* patient named by SetData (GetText) */
static void *apphandle;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static const char *S(const char *s) { return s ? s : ""; }

static int add(int pat, char kind, const char *key, const char *val)
{
    Item *n = realloc(items, (nitems + 1) * sizeof *items);
    if (!n) return -1;
    items = n;
    items[nitems] = (Item){ pat, kind, strdup(S(key)), strdup(S(val)), 0, 0 };
    return nitems++;
}

static Item *find(int pat, char kind, const char *key)
{
    for (int i = 0; i < nitems; i++)
        if (items[i].kind == kind && (kind == 'B' || items[i].pat == pat) &&
            (kind == 'P' || (kind == 'F' ? !strcasecmp(items[i].key, key) : !strcmp(items[i].key, key))))
            return &items[i];
    return NULL;
}

static const char *field(int pat, const char *key)
{
    Item *it = find(pat, 'F', key);
    return it ? it->val : "";
}

static void addline(Item *it, const char *line)
{
    size_t a = strlen(it->val), b = strlen(line);
    char *v = realloc(it->val, a + b + 2);
    if (!v) return;
    if (it->lines++) v[a++] = '\n';
    memcpy(v + a, line, b + 1);
    it->val = v;
}

/* copy bounded by the caller's capacity, not cutting a UTF-8 sequence */
static void put(char *dst, size_t cap, const char *src)
{
    if (!dst) return;
    size_t n = strlen(src);
    if (n >= cap) {
        n = cap - 1;
        while (n > 0 && ((unsigned char)src[n] & 0xC0) == 0x80) n--;
    }
    memcpy(dst, src, n);
    dst[n] = 0;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == ' ' || s[n - 1] == '\t')) s[--n] = 0;
    return s;
}

static void freedata(void)
{
    for (int i = 0; i < nitems; i++) { free(items[i].key); free(items[i].val); }
    free(items);
    items = NULL;
    nitems = loaded = 0;
}

static void datafile(char *buf, size_t cap) { snprintf(buf, cap, "%s/praxis.txt", folder); }

static int load(void)
{
    char path[4200], *line = NULL;
    size_t cap = 0;
    ssize_t len;
    int pat = PRAXIS, last = -1;
    datafile(path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    freedata();
    while ((len = getline(&line, &cap, f)) >= 0) {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) line[--len] = 0;
        char *s = line;
        if (!strncmp(s, "\xEF\xBB\xBF", 3)) s += 3;                  /* BOM */
        while (*s == ' ' || *s == '\t') s++;
        if (!*s || *s == '#' || *s == ';') continue;
        if (*s == '[') {
            char *e = strchr(s, ']');
            if (e) *e = 0;
            s = trim(s + 1);
            last = -1;
            if (!strcasecmp(s, "Praxis")) pat = PRAXIS;
            else if (!strncasecmp(s, "Patient", 7)) {
                pat = atoi(s + 7);
                if (!find(pat, 'P', NULL)) add(pat, 'P', "", "");
            } else pat = OTHER;
            continue;
        }
        char *eq = strchr(s, '=');
        if (!eq) continue;
        *eq = 0;
        char *key = trim(s), *val = eq + 1;
        if (!strcasecmp(key, "Token")) last = add(pat, 'T', trim(val), "");
        else if (!strcasecmp(key, "Block")) last = add(pat, 'B', trim(val), "");
        else if (!strcasecmp(key, "Kartei")) last = add(pat, 'K', val, "");
        else if (!strcasecmp(key, "Typ")) { if (last >= 0 && items[last].kind == 'T') items[last].type = atoi(val); }
        else if (!strcasecmp(key, "Text")) { if (last >= 0) addline(&items[last], val); }
        else {
            Item *it = find(pat, 'F', key);
            char *v = it ? strdup(val) : NULL;
            if (!it) add(pat, 'F', key, val);
            else if (v) { free(it->val); it->val = v; }    /* a repeated key wins */
        }
    }
    free(line);
    fclose(f);
    return loaded = 1;
}

static int begin(void)
{
    pthread_mutex_lock(&mu);
    if (!loaded && folder[0]) load();
    return loaded;
}

static int end(int r)
{
    pthread_mutex_unlock(&mu);
    return r;
}

static int current(void)
{
    const char *a = field(PRAXIS, "Aktuell");
    return *a ? atoi(a) : PRAXIS;
}

static int patient(int pat, char *name, char *vorname, char *gebdat)
{
    int ok = pat != PRAXIS && find(pat, 'P', NULL) != NULL;
    put(name, NAMECAP, ok ? field(pat, "Name") : "");
    put(vorname, NAMECAP, ok ? field(pat, "Vorname") : "");
    put(gebdat, NAMECAP, ok ? field(pat, "GebDatum") : "");
    return ok;
}

void SetApplicationHandle(void *hwnd) { apphandle = hwnd; }
void RestoreApplicationHandle(void) {}
void ProcessMessages(void) {}

int OpenDB(const char *dir)
{
    pthread_mutex_lock(&mu);
    freedata();
    snprintf(folder, sizeof folder, "%s", S(dir));
    for (char *p = folder; *p; p++) if (*p == '\\') *p = '/';
    size_t n = strlen(folder);
    while (n > 1 && folder[n - 1] == '/') folder[--n] = 0;
    if (!n || !load()) folder[0] = 0;
    datapat = current();
    return end(loaded);
}

void CloseDB(void)
{
    pthread_mutex_lock(&mu);
    freedata();
    folder[0] = 0;
    end(0);
}

int PatSuchen(int *index, char *name, char *vorname, char *gebdat)
{
    if (!begin()) return end(0);
    int pat = current();
    if (!find(pat, 'P', NULL)) return end(0);
    if (index) *index = pat;
    return end(patient(pat, name, vorname, gebdat));
}

int GetPatient(int index, char *name, char *vorname, char *gebdat)
{
    begin();
    return end(patient(index, name, vorname, gebdat));
}

void GetEmailAddresse(int index, char *buf)
{
    begin();
    put(buf, NAMECAP, field(index, "Email"));
    end(0);
}

void GetDruckerName(char *buf) { begin(); put(buf, NAMECAP, field(PRAXIS, "Drucker")); end(0); }
void GetDruckerSchacht1(char *buf) { begin(); put(buf, NAMECAP, field(PRAXIS, "Schacht1")); end(0); }
void GetDruckerSchacht2(char *buf) { begin(); put(buf, NAMECAP, field(PRAXIS, "Schacht2")); end(0); }
int GetDruckerDuplex(void) { begin(); return end(atoi(field(PRAXIS, "Duplex")) != 0); }

/* SetData(patient, document index, document/text name, copies, printer no., file) */
int SetData(int pat, int index, const char *text, int kopien, int drucker, const char *file)
{
    (void)index; (void)text; (void)kopien; (void)drucker; (void)file;
    begin();
    datapat = pat;
    return end(find(pat, 'P', NULL) != NULL);
}

int GetText(const char *token, char *buf, int *type)
{
    begin();
    Item *it = find(datapat, 'T', S(token));
    if (!it) it = find(PRAXIS, 'T', S(token));
    put(buf, TEXTCAP, it ? it->val : "");
    if (it && type) *type = it->type;
    return end(it != NULL);
}

int GetTextBlock(const char *name, char *buf)
{
    begin();
    Item *it = find(0, 'B', S(name));
    put(buf, BLOCKCAP, it ? it->val : "");
    return end(it != NULL);
}

static int docname(int pat, const char *src, char *doc, char *kartei, const char *sub, const char *label)
{
    char dir[4200], stamp[16];
    const char *base = S(src);
    for (const char *p = base; *p; p++) if (*p == '/' || *p == '\\') base = p + 1;
    put(doc, DOCCAP, "");
    put(kartei, DOCCAP, "");
    if (!begin() || !find(pat, 'P', NULL)) return end(0);
    time_t now = time(NULL);
    struct tm tm;
    localtime_r(&now, &tm);
    strftime(stamp, sizeof stamp, "%Y%m%d%H%M%S", &tm);
    snprintf(dir, sizeof dir, "%s/%s", folder, sub);
    mkdir(dir, 0777);
    if (doc) snprintf(doc, DOCCAP, "%s/%d_%s_%s", dir, pat, stamp, base);
    if (kartei) snprintf(kartei, DOCCAP, "%s: %s", label, base);
    return end(1);
}

int Create_Brasarex_DocName(int pat, const char *source, char *docname_, char *kartei)
{
    return docname(pat, source, docname_, kartei, "Dokumente", "Dokument");
}

int Create_DMArchiv_DocName(int pat, const char *source, char *docname_, char *kartei, int dmarchiv)
{
    return dmarchiv ? docname(pat, source, docname_, kartei, "DMArchiv", "DM-Archiv")
                    : docname(pat, source, docname_, kartei, "Dokumente", "Dokument");
}

/* AddKarteiEintrag(patient, text, date, time, user's initials) */
int AddKarteiEintrag(int pat, const char *text, const char *datum, const char *zeit, const char *kuerzel)
{
    char path[4200], head[3 * NAMECAP];
    if (!begin() || !find(pat, 'P', NULL)) return end(0);
    snprintf(head, sizeof head, "%s;%s;%s", S(datum), S(zeit), S(kuerzel));
    for (char *p = head; *p; p++) if (*p == '\r' || *p == '\n') *p = ' ';
    datafile(path, sizeof path);
    FILE *f = fopen(path, "a");
    if (!f) return end(0);
    fprintf(f, "\n[Patient %d]\nKartei=%s\n", pat, head);
    int k = add(pat, 'K', head, "");
    for (const char *s = S(text); *s; ) {
        size_t n = strcspn(s, "\n");
        char *line = strndup(s, n && s[n - 1] == '\r' ? n - 1 : n);
        if (line) {
            fprintf(f, "Text=%s\n", line);
            if (k >= 0) addline(&items[k], line);
            free(line);
        }
        s += n + (s[n] == '\n');
    }
    return end(fclose(f) == 0);
}
