/* Stand-in for Windows Core Audio, for Linux machines only; not part of SonarFix.
 *
 * Built to stubs/libole32.so, which Mono loads as "ole32" when LD_LIBRARY_PATH points here. It
 * answers CoCreateInstance for the endpoint enumerator, and plays render endpoints and their audio
 * sessions from a scene file (path in COREAUDIO_SCENE):
 *
 *     Sonar - Microphone        an active render endpoint, by its friendly name
 *       4711                    an audio session on it: the process id,
 *       4712 muted              then "muted" if it is muted
 *
 * The file is read again five times a second; changes reach the program as Windows' notifications.
 * SetMute from the program writes the present state back into the file. Only what the program and
 * Mono's COM interop call is here; every other slot answers E_NOTIMPL. Objects are never freed.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; int32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; void *p, *p2; } PROPVARIANT;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6}};
static const GUID IID_IMMDeviceCollection = {0x0BD7A1BE, 0x7A1A, 0x44DB, {0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E}};
static const GUID IID_IMMDevice = {0xD666063F, 0x1587, 0x4E43, {0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F}};
static const GUID IID_IPropertyStore = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99}};
static const GUID IID_IAudioSessionManager2 = {0x77AA99A0, 0x1BD6, 0x484F, {0x8B, 0xC7, 0x2C, 0x65, 0x4C, 0x9A, 0x9B, 0x6F}};
static const GUID IID_IAudioSessionEnumerator = {0xE2F5BB11, 0x0570, 0x40CA, {0xAC, 0xDD, 0x3A, 0xA0, 0x12, 0x77, 0xDE, 0xE8}};
static const GUID IID_IAudioSessionControl = {0xF4B1A599, 0x7266, 0x4319, {0xA8, 0xCA, 0xE7, 0x0A, 0xCB, 0x11, 0xE8, 0xCD}};
static const GUID IID_IAudioSessionControl2 = {0xBFB7FF88, 0x7239, 0x4FC9, {0x8F, 0xA2, 0x07, 0xC9, 0x50, 0xBE, 0x9C, 0x6D}};
static const GUID IID_ISimpleAudioVolume = {0x87CE5498, 0x68D6, 0x44E5, {0x92, 0x15, 0x6D, 0xA4, 0x7E, 0xF8, 0x83, 0xD8}};
static const GUID PKEY_Device_FriendlyName = {0xA45C254E, 0xDF1C, 0x4EFD, {0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0}};
static const GUID GUID_NULL;

/* Slot n of the vtable of a COM object. */
#define SLOT(obj, n) ((*(void ***)(obj))[n])

/* Every object starts with its vtable pointer and its count; iid is its own interface. */
typedef struct { void **vt; long refs; const GUID *iid; } Objekt;

/* A growing array of pointers: registered callbacks, endpoints, sessions. */
typedef struct { void **p; int n, platz; } Liste;

typedef struct Endpunkt Endpunkt;
typedef struct {
    Objekt o;
    void **vol_vt;                 /* ISimpleAudioVolume, through QueryInterface */
    Endpunkt *ep;
    int pid, stumm, zustand, gesehen;
    Liste ereignisse;              /* IAudioSessionEvents */
} Sitzung;

struct Endpunkt {
    Objekt o;                      /* IMMDevice */
    char *name;
    WCHAR *id;
    Objekt store, manager;         /* IPropertyStore, IAudioSessionManager2 */
    Liste sitzungen, meldungen;    /* Sitzung*, IAudioSessionNotification */
    int gesehen;
};

typedef struct { Objekt o; Liste inhalt; } Sammlung; /* IMMDeviceCollection, IAudioSessionEnumerator */

static pthread_mutex_t sperre = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Objekt enumerator;
static Liste endpunkte, clients;   /* Endpunkt*, IMMNotificationClient */
static char *zuletzt;              /* the scene text as last read or written */
static int runde;

static void anhaengen(Liste *l, void *p)
{
    if (l->n == l->platz) l->p = realloc(l->p, (l->platz = l->platz * 2 + 4) * sizeof(void *));
    l->p[l->n++] = p;
}

static int entfernen(Liste *l, void *p)
{
    for (int i = 0; i < l->n; i++)
        if (l->p[i] == p) { memmove(l->p + i, l->p + i + 1, (--l->n - i) * sizeof(void *)); return 1; }
    return 0;
}

static WCHAR *utf16(const char *s)
{
    WCHAR *w = malloc((strlen(s) + 1) * sizeof(WCHAR)), *z = w;
    const unsigned char *u = (const unsigned char *)s;
    while (*u) {
        if (*u < 0x80) *z++ = *u++;
        else if ((*u & 0xE0) == 0xC0 && u[1]) { *z++ = (WCHAR)((u[0] & 0x1F) << 6 | (u[1] & 0x3F)); u += 2; }
        else if ((*u & 0xF0) == 0xE0 && u[1] && u[2]) { *z++ = (WCHAR)((u[0] & 0x0F) << 12 | (u[1] & 0x3F) << 6 | (u[2] & 0x3F)); u += 3; }
        else { *z++ = '?'; u++; }
    }
    *z = 0;
    return w;
}

static HRESULT nicht(void) { return E_NOTIMPL; }

/* ---- IUnknown ---------------------------------------------------------------------------------- */

static long addref(Objekt *o) { return __sync_add_and_fetch(&o->refs, 1); }
static long release(Objekt *o) { return __sync_sub_and_fetch(&o->refs, 1); }

static HRESULT qi(Objekt *o, const GUID *iid, void **aus)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, o->iid, sizeof(GUID))) {
        addref(o);
        *aus = o;
        return S_OK;
    }
    *aus = NULL;
    return E_NOINTERFACE;
}

static HRESULT sitzung_qi(Sitzung *s, const GUID *iid, void **aus)
{
    if (!memcmp(iid, &IID_ISimpleAudioVolume, sizeof(GUID))) { addref(&s->o); *aus = &s->vol_vt; return S_OK; }
    if (!memcmp(iid, &IID_IAudioSessionControl, sizeof(GUID))) { addref(&s->o); *aus = s; return S_OK; }
    return qi(&s->o, iid, aus);
}

static Sitzung *von_vol(void *p) { return (Sitzung *)((char *)p - offsetof(Sitzung, vol_vt)); }
static HRESULT vol_qi(void *p, const GUID *iid, void **aus) { return sitzung_qi(von_vol(p), iid, aus); }
static long vol_addref(void *p) { return addref(&von_vol(p)->o); }
static long vol_release(void *p) { return release(&von_vol(p)->o); }

/* ---- Callbacks into the program ---------------------------------------------------------------- */

static HRESULT registrieren(Liste *l, void *cb)
{
    pthread_mutex_lock(&sperre);
    ((long (*)(void *))SLOT(cb, 1))(cb);
    anhaengen(l, cb);
    pthread_mutex_unlock(&sperre);
    return S_OK;
}

static HRESULT abmelden(Liste *l, void *cb)
{
    pthread_mutex_lock(&sperre);
    int da = entfernen(l, cb);
    if (da) ((long (*)(void *))SLOT(cb, 2))(cb);
    pthread_mutex_unlock(&sperre);
    return da ? S_OK : E_INVALIDARG;
}

/* OnDeviceAdded (4) or OnDeviceRemoved (5) to every IMMNotificationClient. */
static void geraet_melden(int slot, Endpunkt *e)
{
    for (int i = 0; i < clients.n; i++)
        ((HRESULT (*)(void *, const WCHAR *))SLOT(clients.p[i], slot))(clients.p[i], e->id);
}

/* OnStateChanged (8) or OnSessionDisconnected (9) to the session's IAudioSessionEvents. */
static void zustand_melden(Sitzung *s, int slot, int wert)
{
    for (int i = 0; i < s->ereignisse.n; i++)
        ((HRESULT (*)(void *, int))SLOT(s->ereignisse.p[i], slot))(s->ereignisse.p[i], wert);
}

static void lautstaerke_melden(Sitzung *s, const GUID *ctx)
{
    for (int i = 0; i < s->ereignisse.n; i++)
        ((HRESULT (*)(void *, float, int32_t, const GUID *))SLOT(s->ereignisse.p[i], 5))(
            s->ereignisse.p[i], 1.0f, s->stumm, ctx);
}

/* ---- Collections ------------------------------------------------------------------------------- */

static HRESULT sammlung_count(Sammlung *c, int32_t *n) { *n = c->inhalt.n; return S_OK; }

static HRESULT sammlung_item(Sammlung *c, int32_t i, void **aus)
{
    if (i < 0 || i >= c->inhalt.n) { *aus = NULL; return E_INVALIDARG; }
    addref(c->inhalt.p[i]);
    *aus = c->inhalt.p[i];
    return S_OK;
}

static void *sammlung_vt[] = { qi, addref, release, sammlung_count, sammlung_item };

static Sammlung *sammlung(const GUID *iid, Liste *l)
{
    Sammlung *c = calloc(1, sizeof(Sammlung));
    c->o = (Objekt){ sammlung_vt, 1, iid };
    for (int i = 0; i < l->n; i++) anhaengen(&c->inhalt, l->p[i]);
    return c;
}

/* ---- Sessions ---------------------------------------------------------------------------------- */

static HRESULT sitzung_state(Sitzung *s, int32_t *z) { *z = s->zustand; return S_OK; }
static HRESULT sitzung_register(Sitzung *s, void *cb) { return registrieren(&s->ereignisse, cb); }
static HRESULT sitzung_unregister(Sitzung *s, void *cb) { return abmelden(&s->ereignisse, cb); }
static HRESULT sitzung_pid(Sitzung *s, int32_t *pid) { *pid = s->pid; return S_OK; }

static HRESULT sitzung_instanz(Sitzung *s, WCHAR **aus)
{
    char text[300];
    snprintf(text, sizeof text, "%s|%d", s->ep->name, s->pid);
    *aus = utf16(text);
    return S_OK;
}

static void *sitzung_vt[] = { sitzung_qi, addref, release, sitzung_state, nicht, nicht, nicht, nicht, nicht, nicht,
    sitzung_register, sitzung_unregister, nicht, sitzung_instanz, sitzung_pid, nicht, nicht };

static void schreiben(void);

static HRESULT vol_getmute(void *p, int32_t *stumm) { *stumm = von_vol(p)->stumm; return S_OK; }

static HRESULT vol_setmute(void *p, int32_t stumm, const GUID *ctx)
{
    Sitzung *s = von_vol(p);
    pthread_mutex_lock(&sperre);
    s->stumm = !!stumm;
    schreiben();
    lautstaerke_melden(s, ctx ? ctx : &GUID_NULL);
    pthread_mutex_unlock(&sperre);
    return S_OK;
}

static void *vol_vt[] = { vol_qi, vol_addref, vol_release, nicht, nicht, vol_setmute, vol_getmute };

static Endpunkt *von_manager(Objekt *m) { return (Endpunkt *)((char *)m - offsetof(Endpunkt, manager)); }

static HRESULT manager_sitzungen(Objekt *m, Sammlung **aus)
{
    pthread_mutex_lock(&sperre);
    *aus = sammlung(&IID_IAudioSessionEnumerator, &von_manager(m)->sitzungen);
    pthread_mutex_unlock(&sperre);
    return S_OK;
}
static HRESULT manager_register(Objekt *m, void *cb) { return registrieren(&von_manager(m)->meldungen, cb); }
static HRESULT manager_unregister(Objekt *m, void *cb) { return abmelden(&von_manager(m)->meldungen, cb); }

static void *manager_vt[] = { qi, addref, release, nicht, nicht, manager_sitzungen,
    manager_register, manager_unregister, nicht, nicht };

/* ---- Endpoints --------------------------------------------------------------------------------- */

static HRESULT store_getvalue(Objekt *st, const PROPERTYKEY *key, PROPVARIANT *v)
{
    Endpunkt *e = (Endpunkt *)((char *)st - offsetof(Endpunkt, store));
    memset(v, 0, sizeof *v);
    if (!memcmp(&key->fmtid, &PKEY_Device_FriendlyName, sizeof(GUID)) && key->pid == 14) {
        v->vt = 31; /* VT_LPWSTR */
        v->p = utf16(e->name);
    }
    return S_OK;
}

static void *store_vt[] = { qi, addref, release, nicht, nicht, store_getvalue, nicht, nicht };

static HRESULT geraet_activate(Endpunkt *e, const GUID *iid, int32_t ctx, void *params, void **aus)
{
    if (memcmp(iid, &IID_IAudioSessionManager2, sizeof(GUID))) { *aus = NULL; return E_NOINTERFACE; }
    addref(&e->manager);
    *aus = &e->manager;
    return S_OK;
}

static HRESULT geraet_store(Endpunkt *e, int32_t zugriff, void **aus)
{
    addref(&e->store);
    *aus = &e->store;
    return S_OK;
}

static void *geraet_vt[] = { qi, addref, release, geraet_activate, geraet_store, nicht, nicht };

/* ---- The scene --------------------------------------------------------------------------------- */

static char *lesen(void)
{
    const char *pfad = getenv("COREAUDIO_SCENE");
    FILE *f = pfad ? fopen(pfad, "rb") : NULL;
    char *text = NULL;
    size_t n = 0, platz = 0, k;
    do {
        if (n + 4096 + 1 > platz) text = realloc(text, platz = platz * 2 + 4096 + 1);
        k = f ? fread(text + n, 1, 4096, f) : 0;
        n += k;
    } while (k > 0);
    text[n] = 0;
    if (f) fclose(f);
    return text;
}

/* Writes the present state back, in the file's own format, and takes it as already read. */
static void schreiben(void)
{
    const char *pfad = getenv("COREAUDIO_SCENE");
    char *text;
    size_t n;
    FILE *m = open_memstream(&text, &n);
    for (int i = 0; i < endpunkte.n; i++) {
        Endpunkt *e = endpunkte.p[i];
        fprintf(m, "%s\n", e->name);
        for (int j = 0; j < e->sitzungen.n; j++) {
            Sitzung *s = e->sitzungen.p[j];
            fprintf(m, "  %d%s\n", s->pid, s->stumm ? " muted" : "");
        }
    }
    fclose(m);
    /* Written beside it and renamed over it, so that a reader never sees half a scene. */
    char neu[4096];
    snprintf(neu, sizeof neu, "%s.neu", pfad ? pfad : "");
    FILE *f = pfad ? fopen(neu, "wb") : NULL;
    if (f) { fwrite(text, 1, n, f); fclose(f); rename(neu, pfad); }
    free(zuletzt);
    zuletzt = text;
}

static Endpunkt *finden(const char *name)
{
    for (int i = 0; i < endpunkte.n; i++)
        if (!strcmp(((Endpunkt *)endpunkte.p[i])->name, name)) return endpunkte.p[i];
    return NULL;
}

/* Ends the sessions of e that the last block of the text did not name. */
static void sitzungen_abgleichen(Endpunkt *e)
{
    for (int j = e->sitzungen.n - 1; j >= 0; j--) {
        Sitzung *s = e->sitzungen.p[j];
        if (s->gesehen == runde) continue;
        entfernen(&e->sitzungen, s);
        s->zustand = 2; /* AudioSessionStateExpired */
        zustand_melden(s, 8, 2);
    }
}

/* Compares the new text with the scene that is played and tells the program what changed. */
static void abgleichen(char *text)
{
    Liste zeilen = {0};
    for (char *z = strtok(text, "\n"); z; z = strtok(NULL, "\n")) {
        size_t l = strlen(z);
        while (l && (z[l - 1] == '\r' || z[l - 1] == ' ' || z[l - 1] == '\t')) z[--l] = 0;
        if (l) anhaengen(&zeilen, z);
    }
    runde++;
    for (int i = 0; i < zeilen.n; i++) {
        Endpunkt *e = finden(zeilen.p[i]);
        if (e) e->gesehen = runde;
    }
    for (int i = endpunkte.n - 1; i >= 0; i--) {
        Endpunkt *e = endpunkte.p[i];
        if (e->gesehen == runde) continue;
        entfernen(&endpunkte, e);
        geraet_melden(5, e);
        for (int j = 0; j < e->sitzungen.n; j++) zustand_melden(e->sitzungen.p[j], 9, 0);
    }

    Endpunkt *e = NULL;
    for (int i = 0; i < zeilen.n; i++) {
        char *z = zeilen.p[i], wort[16] = "";
        int pid;
        if (z[0] != ' ' && z[0] != '\t') {
            if (e) sitzungen_abgleichen(e);
            if (!(e = finden(z))) {
                e = calloc(1, sizeof(Endpunkt));
                e->o = (Objekt){ geraet_vt, 1, &IID_IMMDevice };
                e->store = (Objekt){ store_vt, 1, &IID_IPropertyStore };
                e->manager = (Objekt){ manager_vt, 1, &IID_IAudioSessionManager2 };
                e->name = strdup(z);
                e->id = utf16(z);
                anhaengen(&endpunkte, e);
                geraet_melden(4, e);
            }
            continue;
        }
        if (!e || sscanf(z, "%d %15s", &pid, wort) < 1) continue;
        int stumm = !strcmp(wort, "muted");
        Sitzung *s = NULL;
        for (int j = 0; j < e->sitzungen.n && !s; j++)
            if (((Sitzung *)e->sitzungen.p[j])->pid == pid) s = e->sitzungen.p[j];
        if (!s) {
            s = calloc(1, sizeof(Sitzung));
            s->o = (Objekt){ sitzung_vt, 1, &IID_IAudioSessionControl2 };
            s->vol_vt = vol_vt;
            s->ep = e;
            s->pid = pid;
            s->stumm = stumm;
            s->zustand = 1; /* AudioSessionStateActive */
            s->gesehen = runde;
            anhaengen(&e->sitzungen, s);
            for (int j = 0; j < e->meldungen.n; j++)
                ((HRESULT (*)(void *, void *))SLOT(e->meldungen.p[j], 3))(e->meldungen.p[j], s);
            continue;
        }
        s->gesehen = runde;
        if (s->stumm != stumm) {
            s->stumm = stumm;
            lautstaerke_melden(s, &GUID_NULL);
        }
    }
    if (e) sitzungen_abgleichen(e);
    free(zeilen.p);
}

/* Reads the file again and plays what changed; the caller holds the lock. */
static void aktualisieren(void)
{
    char *text = lesen();
    if (zuletzt && !strcmp(text, zuletzt)) { free(text); return; }
    free(zuletzt);
    zuletzt = strdup(text);
    abgleichen(text);
    free(text);
}

/* Each look runs on a thread of its own that ends with it: Mono counts a thread that called into
 * the program as one of the program's, and would wait for it when Main returns. */
static void *abgleich(void *unbenutzt)
{
    pthread_mutex_lock(&sperre);
    aktualisieren();
    pthread_mutex_unlock(&sperre);
    return NULL;
}

static void *beobachten(void *unbenutzt)
{
    struct timespec takt = { 0, 200 * 1000 * 1000 };
    for (;;) {
        pthread_t t;
        nanosleep(&takt, NULL);
        if (!pthread_create(&t, NULL, abgleich, NULL)) pthread_join(t, NULL);
    }
    return NULL;
}

/* ---- The enumerator and the exports ------------------------------------------------------------ */

static HRESULT enumerator_endpunkte(Objekt *o, int32_t flow, int32_t maske, Sammlung **aus)
{
    pthread_mutex_lock(&sperre);
    *aus = sammlung(&IID_IMMDeviceCollection, &endpunkte);
    pthread_mutex_unlock(&sperre);
    return S_OK;
}

static HRESULT enumerator_register(Objekt *o, void *cb) { return registrieren(&clients, cb); }
static HRESULT enumerator_unregister(Objekt *o, void *cb) { return abmelden(&clients, cb); }

static void *enumerator_vt[] = { qi, addref, release, enumerator_endpunkte, nicht, nicht,
    enumerator_register, enumerator_unregister };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **aus)
{
    if (memcmp(clsid, &CLSID_MMDeviceEnumerator, sizeof(GUID))) { *aus = NULL; return REGDB_E_CLASSNOTREG; }
    pthread_mutex_lock(&sperre);
    if (!enumerator.vt) {
        pthread_t t;
        enumerator = (Objekt){ enumerator_vt, 0, &IID_IMMDeviceEnumerator };
        aktualisieren();
        pthread_create(&t, NULL, beobachten, NULL);
    }
    pthread_mutex_unlock(&sperre);
    return qi(&enumerator, iid, aus);
}

HRESULT PropVariantClear(PROPVARIANT *v)
{
    if (v->vt == 31) free(v->p);
    memset(v, 0, sizeof *v);
    return S_OK;
}
