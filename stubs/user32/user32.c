/*
 * Stand-in for the Windows desktop: the one user32.dll call the client makes, built as libuser32.so,
 * which Mono loads for [DllImport("user32.dll")] (found through LD_LIBRARY_PATH).
 * SystemParametersInfoW with action 20 (set the desktop wallpaper) fails for a file it cannot open,
 * and otherwise records the path as the desktop's wallpaper in the file named by
 * WALLPAPER_DESKTOP_FILE (default $HOME/.desktop-wallpaper) and succeeds. Other actions fail.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define SPI_SETDESKWALLPAPER 20

/* UTF-16 from Mono's marshalled string to UTF-8; returns 0 when it does not fit. */
static int to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t used = 0;
    for (; *text; text++) {
        uint32_t code = *text;
        if (code >= 0xD800 && code <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF) {
            code = 0x10000 + ((code - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        int length = code < 0x80 ? 1 : code < 0x800 ? 2 : code < 0x10000 ? 3 : 4;
        if (used + length >= size) {
            return 0;
        }
        if (length == 1) {
            out[used++] = (char)code;
        } else {
            out[used++] = (char)((length == 2 ? 0xC0 : length == 3 ? 0xE0 : 0xF0) | (code >> (6 * (length - 1))));
            for (int shift = 6 * (length - 2); shift >= 0; shift -= 6) {
                out[used++] = (char)(0x80 | ((code >> shift) & 0x3F));
            }
        }
    }
    out[used] = '\0';
    return 1;
}

int SystemParametersInfoW(int action, int param, const uint16_t *value, int flags)
{
    (void)param;
    (void)flags;
    char path[4096];
    if (action != SPI_SETDESKWALLPAPER || value == NULL || !to_utf8(value, path, sizeof path)) {
        return 0;
    }

    FILE *image = fopen(path, "rb");
    if (image == NULL) {
        return 0;
    }
    fclose(image);

    char record[4096];
    const char *setting = getenv("WALLPAPER_DESKTOP_FILE");
    if (setting == NULL || *setting == '\0') {
        snprintf(record, sizeof record, "%s/.desktop-wallpaper", getenv("HOME") ? getenv("HOME") : ".");
        setting = record;
    }
    FILE *desktop = fopen(setting, "w");
    if (desktop == NULL) {
        return 0;
    }
    int written = fprintf(desktop, "%s\n", path) > 0;
    return fclose(desktop) == 0 && written;
}
