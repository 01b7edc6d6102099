/* Stand-in for HardwareMonitorApi.dll, the vendor library that 005's Alert.SendAlert calls to
 * switch the board's local relay output. Instead of driving the relay, each switch appends one
 * line "deviceName value" to the file named by HWMON_RELAY_LOG, so a run can read it back. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int BOOL;
#define TRUE 1
#define FALSE 0

/* Writes a NUL-terminated UTF-16 string as UTF-8. */
static void put_utf16(FILE *f, const uint16_t *s)
{
    for (; s != NULL && *s != 0; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) {
            fputc((int)c, f);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), f);
            fputc(0x80 | (c & 0x3F), f);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), f);
            fputc(0x80 | ((c >> 6) & 0x3F), f);
            fputc(0x80 | (c & 0x3F), f);
        } else {
            fputc(0xF0 | (c >> 18), f);
            fputc(0x80 | ((c >> 12) & 0x3F), f);
            fputc(0x80 | ((c >> 6) & 0x3F), f);
            fputc(0x80 | (c & 0x3F), f);
        }
    }
}

BOOL SetRelayOutput(const uint16_t *deviceName, int value)
{
    const char *path = getenv("HWMON_RELAY_LOG");
    FILE *f;
    if (path == NULL || (f = fopen(path, "a")) == NULL)
        return FALSE;
    put_utf16(f, deviceName);
    fprintf(f, " %d\n", value);
    fclose(f);
    return TRUE;
}
