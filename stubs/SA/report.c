/* Stand-in for SA\report.dll, the static-analysis model's feature extractor (another product's
   native library). static_report_generate reads the file and writes its features as JSON:
   {"size":<bytes>,"is_pe":<1 when it has an MZ header pointing at a PE signature, else 0>,
    "entropy":<Shannon entropy of its bytes, 0..8 bits a byte>}; the opaque JSON says how many
   bytes were read. Return codes: 0 success, 999 failure (the file can't be read). */
#include <math.h>
#include <stdio.h>
#include <string.h>
#include "sa_utf16.h"

#define SA_SUCCESS 0
#define SA_FAILED 999

static int is_pe(const unsigned char *head, size_t len, FILE *f)
{
    unsigned char sig[4];
    if (len < 0x40 || head[0] != 'M' || head[1] != 'Z')
        return 0;
    uint32_t lfanew = head[0x3C] | head[0x3D] << 8 | head[0x3E] << 16 | (uint32_t)head[0x3F] << 24;
    return fseek(f, lfanew, SEEK_SET) == 0 && fread(sig, 1, 4, f) == 4 && memcmp(sig, "PE\0\0", 4) == 0;
}

int static_report_generate(char **output, const uint16_t *path, void **opaque, uint32_t *opaque_len)
{
    unsigned char buf[65536], head[0x40];
    size_t counts[256] = {0}, n, head_len = 0;
    unsigned long long size = 0;
    double entropy = 0;

    char *file_name = sa_utf16_to_utf8(path);
    FILE *f = file_name ? fopen(file_name, "rb") : NULL;
    free(file_name);
    if (!f)
        return SA_FAILED;
    while ((n = fread(buf, 1, sizeof buf, f)) > 0) {
        if (size == 0)
            memcpy(head, buf, head_len = n < sizeof head ? n : sizeof head);
        for (size_t i = 0; i < n; i++)
            counts[buf[i]]++;
        size += n;
    }
    for (int b = 0; b < 256; b++)
        if (counts[b])
            entropy -= (double)counts[b] / size * log2((double)counts[b] / size);
    int pe = is_pe(head, head_len, f);
    int failed = ferror(f);
    fclose(f);
    if (failed)
        return SA_FAILED;

    /* The fraction is written digit by digit so that no locale turns the point into a comma. */
    long milli = lround(entropy * 1000);
    *output = malloc(96);
    *opaque = malloc(48);
    snprintf(*output, 96, "{\"size\":%llu,\"is_pe\":%d,\"entropy\":%ld.%03ld}", size, pe, milli / 1000, milli % 1000);
    *opaque_len = (uint32_t)snprintf(*opaque, 48, "{\"bytes_read\":%llu}", size);
    return SA_SUCCESS;
}

int static_report_free(void *ptr)
{
    free(ptr);
    return SA_SUCCESS;
}

int static_report_free_opaque(void *opaque, uint32_t opaque_len)
{
    free(opaque);
    return SA_SUCCESS;
}

const char *static_report_get_version(void)
{
    return "report stand-in 1.0";
}
