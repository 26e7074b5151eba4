/* Stand-in for Windows' user32.dll, MessageBoxW alone: it writes the caption, then the text,
   to stdout as UTF-8 and returns IDOK (1). Built as libuser32.so beside MivariaKur.exe. */
#include <stdio.h>
#include <stdint.h>

static void yaz(const uint16_t *s)
{
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
    putchar('\n');
}

int MessageBoxW(void *h, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    yaz(caption);
    yaz(text);
    fflush(stdout);
    return 1;
}
