/*
 * Stand-in for the scanner SDK's native library CP3API.dll, built as libCP3API.so so that Mono
 * finds it for DllImport("CP3API.dll"). It is not the SDK and drives no device: it keeps the
 * session, the scanner choice, the scan parameters and the tag values in memory and "scans"
 * sheets from a folder. Dialogs succeed without showing anything and DrawImage draws nothing.
 *
 * Settings, read at CPAPIInitialize:
 *   CP3API_STUB_SCANNERS  the probed scanners' names, separated by ';'
 *   CP3API_STUB_FEEDER    a folder; each file in it is one sheet, fed in name order, each once.
 *                         Its lines give barcode, OCR, imprinter and OCRs0..7; its bytes the image.
 *
 * Parameters are as Mono marshals them on Linux: UTF-8 strings, 4-byte BOOLs, Pack=4 structs.
 * Addresses handed to the int callbacks lie in a low mapping, below 2 GiB.
 */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>

/* 0 is success; each failure has its own code. */
#define CPAPI_ERR_NO_SESSION    -1  /* called outside Initialize .. Done */
#define CPAPI_ERR_NOT_PROBED    -2  /* the scanner name is not probed, or none is */
#define CPAPI_ERR_NO_SCANNER    -3  /* no scanner chosen */
#define CPAPI_ERR_NO_SCANPARAM  -4  /* SetScanParam not called */
#define CPAPI_ERR_FEEDER_EMPTY  -5  /* no sheet left in the feeder */
#define CPAPI_ERR_NOT_SET       -6  /* the tag value was never set */
#define CPAPI_ERR_BAD_INDEX     -7  /* index out of 0 .. MAX_INDEX-1 */
#define CPAPI_ERR_TOO_MANY_TAGS -8
#define CPAPI_ERR_NO_IMAGE      -9  /* no page image */
#define CPAPI_ERR_FILE          -10 /* a file could not be read or written */
#define CPAPI_ERR_NO_MEMORY     -11

/* nEvent of the page callback for each scanned page */
#define CPAPI_EVENT_PAGE 1

/* Tag parameter types given by CPAPIGetParamType */
#define CPAPI_TYPE_LONG     1
#define CPAPI_TYPE_STRING   2
#define CPAPI_TYPE_RATIONAL 3

#define MAX_SCANNERS 32
#define MAX_TAGS 64
#define MAX_INDEX 16
#define LOW_HINT ((void *)0x20000000)
#define LOW_SIZE (64 << 20)

typedef int (*PAGESCANNED)(int nEvent, int param1, int param2, unsigned int param3);
typedef void (*SCANNERLIST)(int lParam);

#pragma pack(push, 4)
typedef struct {
    unsigned int dwSize;
    int lWidth, lLength, lBpl, lSpp, lBps, lDpi;
    int bBackFace;
    void *pBuffer;
    char *lpszFileName, *lpszBarcode, *lpszOCR, *lpszImprinter;
    int lStream;
    char *lpszOCRs[8];
} CPAPIIMAGEINFO;

typedef struct {
    int dwSize;
    int bOverWrite, bScanContinue, bShowDriver;
    int nStartPage;
    char *lpszProfile, *lpszUserPassword, *lpszOwnerPassword;
    int dwAuthorityFlags;
    PAGESCANNED dwCallbackFunc;
    int dwParam1;
    int nMaxScanPages;
} CPAPISCANINFO;
#pragma pack(pop)

typedef struct {
    int id, type, length, capSet;
    void *cap;
    int set[MAX_INDEX], num[MAX_INDEX], denom[MAX_INDEX];
    char *text[MAX_INDEX];
} TAG;

static int session, hasParam, pagesFed;
static char *names, *scanners[MAX_SCANNERS], scanner[256];
static int scannerCount;
static char **sheets;
static int sheetCount, nextSheet;
static CPAPISCANINFO scanInfo;
static TAG tags[MAX_TAGS];
static int tagCount;
static CPAPIIMAGEINFO *lastPage;
static char *low;
static size_t lowUsed;

/* Memory below 2 GiB for what the int callbacks get; it is reused from each CPAPIInitialize. */
static void *LowAlloc(size_t n)
{
    if (low == NULL) {
        void *p = mmap(LOW_HINT, LOW_SIZE, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
        if (p == MAP_FAILED) return NULL;
        if ((uintptr_t)p + LOW_SIZE > 0x80000000u) { munmap(p, LOW_SIZE); return NULL; }
        low = p;
    }
    n = (n + 7) & ~(size_t)7;
    if (lowUsed + n > LOW_SIZE) return NULL;
    lowUsed += n;
    return low + lowUsed - n;
}

static char *LowString(const char *s)
{
    char *p = LowAlloc(strlen(s) + 1);
    return p ? strcpy(p, s) : NULL;
}

static void Replace(char **field, const char *value)
{
    free(*field);
    *field = value ? strdup(value) : NULL;
}

static int NotInSession(void) { return session ? 0 : CPAPI_ERR_NO_SESSION; }

static int ProbedIndex(const char *name)
{
    for (int i = 0; name && i < scannerCount; i++)
        if (strcmp(scanners[i], name) == 0) return i;
    return -1;
}

static int SheetFilter(const struct dirent *e) { return e->d_name[0] != '.'; }

static void ReadSettings(void)
{
    const char *env = getenv("CP3API_STUB_SCANNERS");
    char *save = NULL;
    Replace(&names, env ? env : "");
    scannerCount = 0;
    for (char *s = strtok_r(names, ";", &save); s && scannerCount < MAX_SCANNERS;
         s = strtok_r(NULL, ";", &save))
        scanners[scannerCount++] = s;

    for (int i = 0; i < sheetCount; i++) free(sheets[i]);
    free(sheets);
    sheets = NULL;
    sheetCount = nextSheet = 0;
    const char *dir = getenv("CP3API_STUB_FEEDER");
    struct dirent **list;
    int n = dir ? scandir(dir, &list, SheetFilter, alphasort) : -1;
    if (n < 0) return;
    sheets = calloc(n, sizeof(char *));
    for (int i = 0; i < n; i++) {
        char path[4096];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", dir, list[i]->d_name);
        if (sheets && stat(path, &st) == 0 && S_ISREG(st.st_mode)) sheets[sheetCount++] = strdup(path);
        free(list[i]);
    }
    free(list);
}

int CPAPIInitialize(void *hAppWnd)
{
    (void)hAppWnd;
    for (int i = 0; i < tagCount; i++)
        for (int j = 0; j < MAX_INDEX; j++) free(tags[i].text[j]);
    memset(tags, 0, sizeof tags);
    tagCount = hasParam = pagesFed = 0;
    scanner[0] = '\0';
    lastPage = NULL;
    lowUsed = 0;
    ReadSettings();
    session = 1;
    return 0;
}

int CPAPIDone(void)
{
    int ret = NotInSession();
    session = 0;
    return ret;
}

int CPAPIDoneEx(int dwMilliSecond, int bClose)
{
    (void)dwMilliSecond; (void)bClose;
    return CPAPIDone();
}

/* Hands each name to the callback as the address of its UTF-16 text. */
int CPAPIListProbedDevice(SCANNERLIST lpfn)
{
    if (!session) return CPAPI_ERR_NO_SESSION;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    if (cd == (iconv_t)-1) return CPAPI_ERR_NO_MEMORY;
    int ret = 0;
    for (int i = 0; i < scannerCount && ret == 0; i++) {
        size_t inLeft = strlen(scanners[i]), outLeft = inLeft * 2 + 2;
        char *in = scanners[i], *name = LowAlloc(outLeft), *out = name;
        if (name == NULL || iconv(cd, &in, &inLeft, &out, &outLeft) == (size_t)-1 || outLeft < 2) {
            ret = CPAPI_ERR_NO_MEMORY;
        } else {
            out[0] = out[1] = 0;
            lpfn((int)(intptr_t)name);
        }
    }
    iconv_close(cd);
    return ret;
}

int CPAPIIsDeviceProbed(const char *lpszScannerName)
{
    if (!session) return CPAPI_ERR_NO_SESSION;
    return ProbedIndex(lpszScannerName) < 0 ? CPAPI_ERR_NOT_PROBED : 0;
}

int CPAPISetScanner(const char *lpszScannerName)
{
    int ret = CPAPIIsDeviceProbed(lpszScannerName);
    if (ret == 0) snprintf(scanner, sizeof scanner, "%s", lpszScannerName);
    return ret;
}

/* The SDK's dialog: here the first probed scanner is taken. */
int CPAPISelectScanner(void)
{
    if (!session) return CPAPI_ERR_NO_SESSION;
    return scannerCount ? CPAPISetScanner(scanners[0]) : CPAPI_ERR_NOT_PROBED;
}

int CPAPIScannerSetting(void) { return NotInSession(); }
int CPAPISetParamUI(int dwUIID) { (void)dwUIID; return NotInSession(); }
int CPAPIDrvSend(unsigned short wMessage, int lParam1, int lParam2)
{
    (void)wMessage; (void)lParam1; (void)lParam2;
    return NotInSession();
}

int CPAPIUnloadScannerDriver(void)
{
    scanner[0] = '\0';
    return NotInSession();
}

int CPAPISetScanParam(const CPAPISCANINFO *pInfo)
{
    if (!session) return CPAPI_ERR_NO_SESSION;
    char *profile = scanInfo.lpszProfile, *user = scanInfo.lpszUserPassword,
         *owner = scanInfo.lpszOwnerPassword;
    scanInfo = *pInfo;
    scanInfo.lpszProfile = profile;
    scanInfo.lpszUserPassword = user;
    scanInfo.lpszOwnerPassword = owner;
    Replace(&scanInfo.lpszProfile, pInfo->lpszProfile);
    Replace(&scanInfo.lpszUserPassword, pInfo->lpszUserPassword);
    Replace(&scanInfo.lpszOwnerPassword, pInfo->lpszOwnerPassword);
    hasParam = 1;
    pagesFed = 0;
    return 0;
}

int CPAPISetScanParam4DotNet(const CPAPISCANINFO *pInfo) { return CPAPISetScanParam(pInfo); }

/* Reads one sheet into low memory and fills the page's CPAPIIMAGEINFO. */
static CPAPIIMAGEINFO *Feed(const char *path, int *error)
{
    FILE *f = fopen(path, "rb");
    struct stat st;
    long size = f && fstat(fileno(f), &st) == 0 ? st.st_size : 0;
    CPAPIIMAGEINFO *info = LowAlloc(sizeof *info);
    char *image = LowAlloc(size + 1), *text = LowAlloc(size + 1);
    *error = info && image && text ? CPAPI_ERR_FILE : CPAPI_ERR_NO_MEMORY;
    int ok = f && info && image && text && fread(image, 1, size, f) == (size_t)size;
    if (f) fclose(f);
    if (!ok) return NULL;
    memset(info, 0, sizeof *info);
    info->dwSize = sizeof *info;
    info->pBuffer = image;
    info->lBpl = size;
    info->lLength = 1;
    info->lpszFileName = LowString(path);

    char *lines[11] = { NULL };
    memcpy(text, image, size);
    text[size] = '\0';
    for (int i = 0; i < 11 && *text; i++) {
        char *end = strchr(text, '\n');
        lines[i] = text;
        text = end ? end + 1 : text + strlen(text);
        if (end) *end = '\0';
        if (end > lines[i] && end[-1] == '\r') end[-1] = '\0';
    }
    info->lpszBarcode = lines[0];
    info->lpszOCR = lines[1];
    info->lpszImprinter = lines[2];
    memcpy(info->lpszOCRs, lines + 3, sizeof info->lpszOCRs);
    return info;
}

static int Scan(int maxPages)
{
    if (!session) return CPAPI_ERR_NO_SESSION;
    if (!scanner[0]) return CPAPI_ERR_NO_SCANNER;
    if (!hasParam) return CPAPI_ERR_NO_SCANPARAM;
    if (nextSheet >= sheetCount) return CPAPI_ERR_FEEDER_EMPTY;
    for (int fed = 0; nextSheet < sheetCount && (maxPages <= 0 || fed < maxPages); fed++) {
        int error;
        CPAPIIMAGEINFO *info = Feed(sheets[nextSheet++], &error);
        if (info == NULL) return error;
        lastPage = info;
        int page = scanInfo.nStartPage + pagesFed++;
        if (scanInfo.dwCallbackFunc
            && scanInfo.dwCallbackFunc(CPAPI_EVENT_PAGE, (int)(intptr_t)info, page,
                                       (unsigned int)scanInfo.dwParam1) != 0)
            break;
    }
    return 0;
}

int CPAPIScanPage(void) { return Scan(1); }
int CPAPIScanBatch(void) { return Scan(scanInfo.nMaxScanPages); }
int CPAPIScanAppend(void) { return Scan(scanInfo.nMaxScanPages); }
int CPAPIScanInsert(void) { return Scan(scanInfo.nMaxScanPages); }
int CPAPIScanReplace(void) { return Scan(scanInfo.nMaxScanPages); }

/* The tag's entry; with create set, a new one is made for an unknown tag. */
static TAG *FindTag(int dwTagID, int create, int *error)
{
    *error = session ? CPAPI_ERR_NOT_SET : CPAPI_ERR_NO_SESSION;
    if (!session) return NULL;
    for (int i = 0; i < tagCount; i++)
        if (tags[i].id == dwTagID) return &tags[i];
    if (!create) return NULL;
    if (tagCount == MAX_TAGS) { *error = CPAPI_ERR_TOO_MANY_TAGS; return NULL; }
    tags[tagCount].id = dwTagID;
    return &tags[tagCount++];
}

/* The tag's entry for a value of this type at nIndex; setting one of another type clears it. */
static TAG *TagValue(int dwTagID, int type, int nIndex, int set, int *error)
{
    TAG *tag = FindTag(dwTagID, set, error);
    if (tag == NULL) return NULL;
    if (nIndex < 0 || nIndex >= MAX_INDEX) { *error = CPAPI_ERR_BAD_INDEX; return NULL; }
    if (set && tag->type != type) {
        for (int j = 0; j < MAX_INDEX; j++) { Replace(&tag->text[j], NULL); tag->set[j] = 0; }
        tag->type = type;
    }
    if (set) {
        tag->set[nIndex] = 1;
        if (tag->length <= nIndex) tag->length = nIndex + 1;
    }
    return tag->type == type && tag->set[nIndex] ? tag : NULL;
}

int CPAPIGetParamType(int dwTagID, int *pnType)
{
    int error;
    TAG *tag = FindTag(dwTagID, 0, &error);
    if (tag == NULL || tag->type == 0) return error;
    *pnType = tag->type;
    return 0;
}

int CPAPISetParamLength(int dwTagID, int dwLength)
{
    int error;
    TAG *tag = FindTag(dwTagID, 1, &error);
    if (tag == NULL) return error;
    tag->length = dwLength;
    return 0;
}

int CPAPIGetParamLength(int dwTagID, int *dwLength)
{
    int error;
    TAG *tag = FindTag(dwTagID, 0, &error);
    if (tag == NULL) return error;
    *dwLength = tag->length;
    return 0;
}

int CPAPISetParamRational(int dwTagID, int lNum, int lDenom, int nIndex)
{
    int error;
    TAG *tag = TagValue(dwTagID, CPAPI_TYPE_RATIONAL, nIndex, 1, &error);
    if (tag == NULL) return error;
    tag->num[nIndex] = lNum;
    tag->denom[nIndex] = lDenom;
    return 0;
}

int CPAPIGetParamRational(int dwTagID, int *plNum, int *plDenom, int nIndex)
{
    int error;
    TAG *tag = TagValue(dwTagID, CPAPI_TYPE_RATIONAL, nIndex, 0, &error);
    if (tag == NULL) return error;
    *plNum = tag->num[nIndex];
    *plDenom = tag->denom[nIndex];
    return 0;
}

int CPAPISetParamLong(int dwTagID, int lValue, int nIndex)
{
    int error;
    TAG *tag = TagValue(dwTagID, CPAPI_TYPE_LONG, nIndex, 1, &error);
    if (tag == NULL) return error;
    tag->num[nIndex] = lValue;
    return 0;
}

int CPAPIGetParamLong(int dwTagID, int *plValue, int nIndex)
{
    int error;
    TAG *tag = TagValue(dwTagID, CPAPI_TYPE_LONG, nIndex, 0, &error);
    if (tag == NULL) return error;
    *plValue = tag->num[nIndex];
    return 0;
}

int CPAPISetParamStringEx(int dwTagID, const char *lpszText, int nIndex)
{
    int error;
    TAG *tag = TagValue(dwTagID, CPAPI_TYPE_STRING, nIndex, 1, &error);
    if (tag == NULL) return error;
    Replace(&tag->text[nIndex], lpszText ? lpszText : "");
    return 0;
}

int CPAPISetParamString(int dwTagID, const char *lpszText)
{
    return CPAPISetParamStringEx(dwTagID, lpszText, 0);
}

/* Copies at most wLength bytes, the terminating zero included. */
int CPAPIGetParamStringEx(int dwTagID, char *lpText, int wLength, int nIndex)
{
    int error;
    TAG *tag = TagValue(dwTagID, CPAPI_TYPE_STRING, nIndex, 0, &error);
    if (tag == NULL) return error;
    if (wLength > 0) snprintf(lpText, wLength, "%s", tag->text[nIndex]);
    return 0;
}

int CPAPIGetParamString(int dwTagID, char *lpText, int wLength)
{
    return CPAPIGetParamStringEx(dwTagID, lpText, wLength, 0);
}

/* Writes each set tag value as a line "tag<TAB>index<TAB>value". */
int CPAPIMakeProfile(const char *lpszProfile)
{
    if (!session) return CPAPI_ERR_NO_SESSION;
    FILE *f = fopen(lpszProfile, "w");
    if (f == NULL) return CPAPI_ERR_FILE;
    for (int i = 0; i < tagCount; i++)
        for (int j = 0; j < MAX_INDEX; j++) {
            TAG *t = &tags[i];
            if (!t->set[j]) continue;
            if (t->type == CPAPI_TYPE_STRING) fprintf(f, "%d\t%d\t%s\n", t->id, j, t->text[j]);
            else if (t->type == CPAPI_TYPE_RATIONAL)
                fprintf(f, "%d\t%d\t%d/%d\n", t->id, j, t->num[j], t->denom[j]);
            else fprintf(f, "%d\t%d\t%d\n", t->id, j, t->num[j]);
        }
    return fclose(f) == 0 ? 0 : CPAPI_ERR_FILE;
}

int CPAPISetCapParam(int dwTagID, void **pData)
{
    int error;
    TAG *tag = FindTag(dwTagID, 1, &error);
    if (tag == NULL) return error;
    tag->cap = *pData;
    tag->capSet = 1;
    return 0;
}

int CPAPIGetCapParam(int dwTagID, void **pData)
{
    int error;
    TAG *tag = FindTag(dwTagID, 0, &error);
    if (tag == NULL || !tag->capSet) return error;
    *pData = tag->cap;
    return 0;
}

/* A renderer is not rebuilt: drawing succeeds for a page with an image and draws nothing. */
int CPAPIDrawImage(void *hWnd, const CPAPIIMAGEINFO *pImageInfo)
{
    (void)hWnd;
    if (!session) return CPAPI_ERR_NO_SESSION;
    return pImageInfo->pBuffer ? 0 : CPAPI_ERR_NO_IMAGE;
}

/* Draws the last scanned page. */
int CPAPIDrawImageEx(void *hDrawWnd, int nDrawType)
{
    (void)nDrawType;
    return CPAPIDrawImage(hDrawWnd, lastPage ? lastPage : &(CPAPIIMAGEINFO){ 0 });
}

/* Hands back a new buffer with the page's bytes as they are, whatever CompType asks. */
int CPAPICompImage(const CPAPIIMAGEINFO *pInfoW, void **pBuffer, int *size, unsigned char CompType,
                   const char *lpszFileName)
{
    (void)CompType;
    if (!session) return CPAPI_ERR_NO_SESSION;
    long length = (long)pInfoW->lBpl * pInfoW->lLength;
    if (pInfoW->pBuffer == NULL || length <= 0) return CPAPI_ERR_NO_IMAGE;
    void *copy = malloc(length);
    if (copy == NULL) return CPAPI_ERR_NO_MEMORY;
    memcpy(copy, pInfoW->pBuffer, length);
    if (lpszFileName && *lpszFileName) {
        FILE *f = fopen(lpszFileName, "wb");
        int written = f && fwrite(copy, 1, length, f) == (size_t)length;
        if (f == NULL || fclose(f) != 0 || !written) { free(copy); return CPAPI_ERR_FILE; }
    }
    *pBuffer = copy;
    *size = (int)length;
    return 0;
}

void CPAPIDeleteBuffer(void *pBuffer) { free(pBuffer); }
