/* Stand-in for Windows' kernel32 INI calls that Form1 imports, GetPrivateProfileString and
   WritePrivateProfileString, for Mono on Linux. Built into libkernel32.so beside Update2.exe.
   Strings arrive as UTF-8; paths arrive with '\', read here as '/'. Names match case-insensitively. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        e--;
    *e = 0;
    return s;
}

/* Reads the file at the Windows path into *text ("" when missing); returns the Linux path. */
static char *load(const char *filePath, char **text)
{
    char *path = strdup(filePath), *c;
    FILE *f;
    long n = 0;
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    f = fopen(path, "rb");
    if (f) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        rewind(f);
    }
    *text = calloc(n + 1, 1);
    if (f) {
        n = fread(*text, 1, n, f);
        fclose(f);
    }
    return path;
}

/* Looks for key in section. Returns its value (in buf) and sets *line and *next around its line,
   or returns NULL and sets *end where the section ends (NULL when there is no such section). */
static char *find(char *text, const char *section, const char *key, char *buf,
                  char **line, char **next, char **end)
{
    char *p = text, *name, *eq, *close;
    int inSection = 0;
    *end = NULL;
    while (*p) {
        *line = p;
        *next = strchr(p, '\n');
        *next = *next ? *next + 1 : p + strlen(p);
        memcpy(buf, p, *next - p);
        buf[*next - p] = 0;
        name = trim(buf);
        p = *next;
        if (*name == '[' && (close = strchr(name, ']'))) {
            *close = 0;
            if (inSection)
                break;
            inSection = strcasecmp(trim(name + 1), section) == 0;
            if (inSection)
                *end = p;
        } else if (inSection && *name) {
            if (*name != ';' && (eq = strchr(name, '='))) {
                *eq = 0;
                if (strcasecmp(trim(name), key) == 0)
                    return trim(eq + 1);
            }
            *end = p;
        }
    }
    return NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char *text, *path = load(filePath, &text), *buf = malloc(strlen(text) + 1);
    char *line, *next, *end, *value = find(text, section, key, buf, &line, &next, &end);
    strncpy(retVal, value ? value : def, size - 1);
    retVal[size - 1] = 0;
    free(buf);
    free(text);
    free(path);
    return strlen(retVal);
}

long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *filePath)
{
    char *text, *path = load(filePath, &text), *buf = malloc(strlen(text) + 1);
    char *line, *next, *end, *value = find(text, section, key, buf, &line, &next, &end);
    FILE *f = fopen(path, "wb");
    if (f) {
        if (!value)
            line = next = end ? end : text + strlen(text);
        fwrite(text, 1, line - text, f);
        if (line > text && line[-1] != '\n')
            fputc('\n', f);
        if (!value && !end)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, val);
        fputs(next, f);
        fclose(f);
    }
    free(buf);
    free(text);
    free(path);
    return f != NULL;
}
