/*
 * Stand-in for Windows' wintrust.dll, built as libwintrust.so off Windows. It is not an
 * Authenticode check: WinVerifyTrust returns 0 when the file is a PE image whose certificate
 * table (optional header data directory 4) is not empty and lies inside the file, and
 * TRUST_E_NOSIGNATURE otherwise, also for a missing file. The structs have the field layout of
 * SignatureChecker's WINTRUST_DATA and WINTRUST_FILE_INFO.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u

typedef struct {
  uint32_t cbStruct;
  const uint16_t *pcwszFilePath;
  void *hFile;
  void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
  uint32_t cbStruct;
  void *pPolicyCallbackData;
  void *pSIPClientData;
  uint32_t dwUIChoice;
  uint32_t fdwRevocationChecks;
  uint32_t dwUnionChoice;
  WINTRUST_FILE_INFO *pFile;
  uint32_t dwStateAction;
  void *hWVTStateData;
  void *pwszURLReference;
  uint32_t dwProvFlags;
  uint32_t dwUIContext;
} WINTRUST_DATA;

/* The UTF-16 path as UTF-8; the caller frees it. */
static char *to_utf8(const uint16_t *w)
{
  size_t n = 0;
  while (w[n]) n++;
  char *s = malloc(n * 3 + 1), *p = s;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = w[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
      c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
    }
    if (c < 0x80) {
      *p++ = (char)c;
    }
    else if (c < 0x800) {
      *p++ = (char)(0xC0 | (c >> 6));
      *p++ = (char)(0x80 | (c & 0x3F));
    }
    else if (c < 0x10000) {
      *p++ = (char)(0xE0 | (c >> 12));
      *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
      *p++ = (char)(0x80 | (c & 0x3F));
    }
    else {
      *p++ = (char)(0xF0 | (c >> 18));
      *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
      *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
      *p++ = (char)(0x80 | (c & 0x3F));
    }
  }
  *p = 0;
  return s;
}

static uint32_t read_u32(const unsigned char *b, long i)
{
  return b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | ((uint32_t)b[i + 3] << 24);
}

static int has_certificate_table(const char *path)
{
  FILE *f = fopen(path, "rb");
  if (!f) return 0;
  fseek(f, 0, SEEK_END);
  long size = ftell(f);
  fseek(f, 0, SEEK_SET);
  unsigned char *b = size > 0x40 ? malloc(size) : NULL;
  int ok = b && fread(b, 1, size, f) == (size_t)size;
  fclose(f);

  int signed_ = 0;
  if (ok && b[0] == 'M' && b[1] == 'Z') {
    long pe = read_u32(b, 0x3C);
    long opt = pe + 24;
    if (pe > 0 && opt + 2 <= size && read_u32(b, pe) == 0x4550) {
      int magic = b[opt] | (b[opt + 1] << 8);
      long count = magic == 0x20B ? opt + 108 : opt + 92;
      long dir = count + 4 + 4 * 8;
      if ((magic == 0x10B || magic == 0x20B) && dir + 8 <= size && read_u32(b, count) > 4) {
        uint32_t offset = read_u32(b, dir), length = read_u32(b, dir + 4);
        signed_ = offset != 0 && length != 0 && (uint64_t)offset + length <= (uint64_t)size;
      }
    }
  }
  free(b);
  return signed_;
}

uint32_t WinVerifyTrust(void *hwnd, const void *pgActionID, WINTRUST_DATA *pWVTData)
{
  (void)hwnd;
  (void)pgActionID;
  if (!pWVTData || !pWVTData->pFile || !pWVTData->pFile->pcwszFilePath) return TRUST_E_NOSIGNATURE;

  char *path = to_utf8(pWVTData->pFile->pcwszFilePath);
  int signed_ = has_certificate_table(path);
  free(path);
  return signed_ ? 0 : TRUST_E_NOSIGNATURE;
}
