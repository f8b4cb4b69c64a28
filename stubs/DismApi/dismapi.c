/* Stand-in for DISM (DismApi.dll, a part of Windows): only the calls com.hp.siam.deviceguard makes, for Mono on Linux. */
/* Enabled features persist in a state file, one name a line: $DISM_STANDIN_STATE, else ./dism.state. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define S_OK 0
#define ERROR_SUCCESS_REBOOT_REQUIRED 3010
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define HRESULT_PATH_NOT_FOUND ((int32_t)0x80070003)
#define DISMAPI_E_DISMAPI_NOT_INITIALIZED ((int32_t)0xC0040001)
#define DISM_ONLINE_IMAGE "DISM_{53BFAE52-B167-4E2F-A258-0A37B57FF845}"
#define MAX_SESSIONS 64

enum { DismStateStaged = 2, DismStateInstalled = 4 };

/* DismFeatureInfo as DISMAPI.h declares it, packed 4: pointers at 0, 12, 20, 32; size 44 on 64-bit. */
#pragma pack(push, 4)
typedef struct
{
    const uint16_t *FeatureName;
    uint32_t FeatureState;
    const uint16_t *DisplayName;
    const uint16_t *Description;
    uint32_t RestartRequired;
    void *CustomProperty;
    uint32_t CustomPropertyCount;
} DismFeatureInfo;
#pragma pack(pop)

static int initialized;
static unsigned char open_sessions[MAX_SESSIONS];   /* a session handle is its index plus one */

static const char *state_path(void)
{
    const char *path = getenv("DISM_STANDIN_STATE");
    return path && *path ? path : "dism.state";
}

/* UTF-16 (Mono's CharSet.Unicode) to char; feature names and the image path are ASCII. */
static void narrow(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w && n + 1 < size; w++) out[n++] = *w < 0x80 ? (char)*w : '?';
    out[n] = 0;
}

static int is_enabled(const char *name)
{
    char line[512];
    int found = 0;
    FILE *f = fopen(state_path(), "r");
    while (f && !found && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        found = strcasecmp(line, name) == 0;
    }
    if (f) fclose(f);
    return found;
}

/* Rewrites the state file without the name, then appends it when on. */
static int32_t set_enabled(const char *name, int on)
{
    char line[512], tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.tmp", state_path());
    FILE *in = fopen(state_path(), "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return E_FAIL; }
    while (in && fgets(line, sizeof line, in))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (*line && strcasecmp(line, name) != 0) fprintf(out, "%s\n", line);
    }
    if (on) fprintf(out, "%s\n", name);
    if (in) fclose(in);
    return fclose(out) == 0 && rename(tmp, state_path()) == 0 ? S_OK : E_FAIL;
}

/* Checks the session and the feature name, and gives the name as UTF-8. */
static int32_t check(uintptr_t session, const uint16_t *featureName, char *name, size_t size)
{
    if (!initialized) return DISMAPI_E_DISMAPI_NOT_INITIALIZED;
    if (session < 1 || session > MAX_SESSIONS || !open_sessions[session - 1] || !featureName || !*featureName) return E_INVALIDARG;
    narrow(featureName, name, size);
    return S_OK;
}

int32_t DismInitialize(uint32_t logLevel, const uint16_t *logFilePath, const uint16_t *scratchDirectory)
{
    initialized = 1;
    return S_OK;
}

int32_t DismOpenSession(const uint16_t *imagePath, const uint16_t *windowsDirectory, const uint16_t *systemDrive, uintptr_t *session)
{
    char path[512];
    if (!initialized) return DISMAPI_E_DISMAPI_NOT_INITIALIZED;
    if (!imagePath || !session) return E_INVALIDARG;
    *session = 0;
    narrow(imagePath, path, sizeof path);
    if (strcasecmp(path, DISM_ONLINE_IMAGE) != 0) return HRESULT_PATH_NOT_FOUND;   /* offline images are not served */
    if (windowsDirectory || systemDrive) return E_INVALIDARG;
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (!open_sessions[i]) { open_sessions[i] = 1; *session = (uintptr_t)i + 1; return S_OK; }
    return E_FAIL;
}

int32_t DismCloseSession(uintptr_t session)
{
    if (session >= 1 && session <= MAX_SESSIONS) open_sessions[session - 1] = 0;
    return S_OK;
}

uint32_t DismEnableFeature(uintptr_t session, const uint16_t *featureName, const uint16_t *identifier, int32_t packageIdentifier,
    int32_t limitAccess, const uint16_t **sourcePaths, uint32_t sourcePathCount, int32_t enableAll, void *cancelEvent, void *progress, void *userData)
{
    char name[512];
    int32_t rc = check(session, featureName, name, sizeof name);
    if (rc != S_OK || is_enabled(name)) return (uint32_t)rc;
    rc = set_enabled(name, 1);
    return rc == S_OK ? ERROR_SUCCESS_REBOOT_REQUIRED : (uint32_t)rc;
}

int32_t DismDisableFeature(uintptr_t session, const uint16_t *featureName, const uint16_t *packageName, int32_t removePayload,
    void *cancelEvent, void *progress, void *userData)
{
    char name[512];
    int32_t rc = check(session, featureName, name, sizeof name);
    return rc != S_OK || !is_enabled(name) ? rc : set_enabled(name, 0);
}

/* One allocation holds the struct and its strings; DismDelete frees it. */
int32_t DismGetFeatureInfo(uintptr_t session, const uint16_t *featureName, const uint16_t *identifier, int32_t packageIdentifier, DismFeatureInfo **featureInfo)
{
    char name[512];
    size_t len = 0;
    int32_t rc = check(session, featureName, name, sizeof name);
    if (!featureInfo) return E_INVALIDARG;
    *featureInfo = NULL;
    if (rc != S_OK) return rc;
    while (featureName[len]) len++;
    DismFeatureInfo *info = calloc(1, sizeof *info + (len + 2) * sizeof(uint16_t));
    if (!info) return E_FAIL;
    uint16_t *text = (uint16_t *)(info + 1);
    memcpy(text, featureName, len * sizeof(uint16_t));   /* text[len] and text[len + 1] stay 0: the name, then "" */
    info->FeatureName = text;
    info->DisplayName = info->Description = text + len + 1;
    info->FeatureState = is_enabled(name) ? DismStateInstalled : DismStateStaged;
    *featureInfo = info;
    return S_OK;
}

int32_t DismDelete(void *dismStructure)
{
    free(dismStructure);
    return S_OK;
}
