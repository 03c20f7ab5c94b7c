/* Stand-in for Windows' Shlwapi.dll, for running CybeNex.exe under Mono away from Windows.
 * It exports AssocQueryStringW alone and answers only ASSOCSTR_EXECUTABLE (2), from an
 * association table: the text file named by SHLWAPI_ASSOCIATIONS, one line per extension,
 * ".docx /path/to/program". Strings are UTF-16, lengths are counted in characters with the
 * closing zero. Without a table, a line for the extension or room in the buffer it fails
 * with 0x80070483 (no association). Built as libShlwapi.so by src/CybeNex.csproj. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_ASSOCIATION 0x80070483u

uint32_t AssocQueryStringW(uint32_t flags, uint32_t str, const uint16_t *assoc, const uint16_t *extra,
                           uint16_t *out, uint32_t *outLength)
{
    const char *table = getenv("SHLWAPI_ASSOCIATIONS");
    char ext[64], line[4096];
    size_t n = 0;
    uint32_t result = NO_ASSOCIATION;
    FILE *f;
    (void)flags; (void)extra;
    if (str != 2 || assoc == NULL || table == NULL || (f = fopen(table, "r")) == NULL)
        return NO_ASSOCIATION;
    /* Extensions are plain ASCII. */
    while (assoc[n] != 0 && n < sizeof ext - 1) { ext[n] = (char)assoc[n]; n++; }
    ext[n] = 0;
    while (fgets(line, sizeof line, f) != NULL)
    {
        char *program = line + n;
        if (strncmp(line, ext, n) != 0 || (*program != ' ' && *program != '\t')) continue;
        program += strspn(program, " \t");
        program[strcspn(program, "\r\n")] = 0;
        /* The path is UTF-8 in the table and UTF-16 in the buffer. */
        iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
        char *in = program, *to = (char *)out;
        size_t inLeft = strlen(program), outLeft = *outLength * sizeof(uint16_t);
        if (*program != 0 && iconv(cd, &in, &inLeft, &to, &outLeft) != (size_t)-1 && outLeft >= sizeof(uint16_t))
        {
            *(uint16_t *)to = 0;
            *outLength = (uint32_t)((uint16_t *)to - out) + 1;
            result = 0;
        }
        iconv_close(cd);
        break;
    }
    fclose(f);
    return result;
}
