/* Stand-in for Windows' ole32.dll and the WScript.Shell COM object it creates: CoCreateInstance hands out
   a shell object with IWshShell3.CreateShortcut; a shortcut takes TargetPath, Arguments, WorkingDirectory
   and IconLocation, and its Save writes them to the .lnk path as plain Name=value lines.
   Mono calls these objects through their vtables (see ../shared/mono-host.md). Build: see stubs/run. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t HRESULT;
typedef uint16_t *BSTR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef HRESULT (*Method)();

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IDispatch = {0x00020400, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_WshShell = {0x72C24DD5, 0xD70A, 0x438B, {0x8A, 0x42, 0x98, 0x42, 0x4B, 0x88, 0xAF, 0xB8}};
static const GUID IID_IWshShell3 = {0x41904400, 0xBE18, 0x11D3, {0xA2, 0x8B, 0x00, 0x10, 0x4B, 0xD3, 0x50, 0x90}};
static const GUID IID_IWshShortcut = {0xF935DC23, 0x1CF0, 0x11D0, {0xAD, 0xB9, 0x00, 0xC0, 0x4F, 0xD5, 0x8A, 0x0B}};

enum { LNK_PATH, TARGET_PATH, ARGUMENTS, WORKING_DIRECTORY, ICON_LOCATION, FIELDS };
static const char *names[FIELDS] = {"", "TargetPath", "Arguments", "WorkingDirectory", "IconLocation"};

typedef struct { Method *vtbl; int refs; const GUID *iid; char *fields[FIELDS]; } Object;

/* A BSTR's UTF-16 code units, zero-terminated, as a new UTF-8 string. */
static char *utf8(BSTR s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

static HRESULT AddRef(Object *self) { return ++self->refs; }

static HRESULT Release(Object *self)
{
    if (--self->refs) return self->refs;
    for (int i = 0; i < FIELDS; i++) free(self->fields[i]);
    free(self);
    return 0;
}

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IDispatch, sizeof(GUID))
        && memcmp(iid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *out = self;
    return S_OK;
}

static HRESULT NotImplemented() { return E_NOTIMPL; }

static HRESULT Set(Object *self, int field, BSTR value)
{
    free(self->fields[field]);
    self->fields[field] = utf8(value);
    return S_OK;
}

static HRESULT PutTargetPath(Object *self, BSTR v) { return Set(self, TARGET_PATH, v); }
static HRESULT PutArguments(Object *self, BSTR v) { return Set(self, ARGUMENTS, v); }
static HRESULT PutWorkingDirectory(Object *self, BSTR v) { return Set(self, WORKING_DIRECTORY, v); }
static HRESULT PutIconLocation(Object *self, BSTR v) { return Set(self, ICON_LOCATION, v); }

/* Creates the folders of path that are missing, as Windows' Desktop folder always exists. */
static void CreateFolders(const char *path)
{
    char *dir = strdup(path);
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(dir, 0777); *p = '/'; }
    free(dir);
}

static HRESULT Save(Object *self)
{
    CreateFolders(self->fields[LNK_PATH]);
    FILE *f = fopen(self->fields[LNK_PATH], "w");
    if (!f) return E_FAIL;
    for (int i = TARGET_PATH; i < FIELDS; i++)
        fprintf(f, "%s=%s\n", names[i], self->fields[i] ? self->fields[i] : "");
    return fclose(f) ? E_FAIL : S_OK;
}

/* Slots 0-2 IUnknown, 3-6 IDispatch, then the interface's members in declaration order. */
static Method shortcutVtbl[] = {
    (Method)QueryInterface, (Method)AddRef, (Method)Release,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, (Method)PutTargetPath, NotImplemented, (Method)PutArguments,
    NotImplemented, (Method)PutWorkingDirectory, NotImplemented, (Method)PutIconLocation,
    (Method)Save,
};

static Object *New(Method *vtbl, const GUID *iid)
{
    Object *o = calloc(1, sizeof(Object));
    o->vtbl = vtbl;
    o->refs = 1;
    o->iid = iid;
    return o;
}

static HRESULT CreateShortcut(Object *self, BSTR pathLink, Object **out)
{
    *out = New(shortcutVtbl, &IID_IWshShortcut);
    (*out)->fields[LNK_PATH] = utf8(pathLink);
    return S_OK;
}

static Method shellVtbl[] = {
    (Method)QueryInterface, (Method)AddRef, (Method)Release,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    (Method)CreateShortcut,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    if (memcmp(clsid, &CLSID_WshShell, sizeof(GUID))) {
        *out = NULL;
        return REGDB_E_CLASSNOTREG;
    }
    Object *shell = New(shellVtbl, &IID_IWshShell3);
    HRESULT hr = QueryInterface(shell, iid, out);
    Release(shell);
    return hr;
}
