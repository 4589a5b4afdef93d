/* Stand-in for Windows' user32.dll, which can't be had under Mono on Linux.
   It exports only MessageBoxW, the one function Elvenix calls: it opens no window,
   writes "<caption>: <text>" as one line of UTF-8 to standard error and answers IDOK.
   Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c */
#include <errno.h>
#include <iconv.h>
#include <stdio.h>

static void schreibe(const unsigned short *text)
{
    size_t rest = 0;
    while (text && text[rest]) { rest++; }
    rest *= sizeof *text;
    char *ein = (char *)text;
    iconv_t umwandlung = iconv_open("UTF-8", "UTF-16LE");
    while (rest > 0)
    {
        char puffer[256], *aus = puffer;
        size_t frei = sizeof puffer;
        if (iconv(umwandlung, &ein, &rest, &aus, &frei) == (size_t)-1 && errno != E2BIG) { rest = 0; }
        fwrite(puffer, 1, aus - puffer, stderr);
    }
    iconv_close(umwandlung);
}

int MessageBoxW(void *hWnd, const unsigned short *text, const unsigned short *caption, unsigned int type)
{
    (void)hWnd;
    (void)type;
    schreibe(caption);
    fputs(": ", stderr);
    schreibe(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
