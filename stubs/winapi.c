/* Stand-in for the Windows API that dotnetwarrantydll calls through P/Invoke, which Linux lacks:
 * kernel32's GetPrivateProfileString and WritePrivateProfileString (UTF-16 strings; the INI file
 * holds UTF-8) and WideCharToMultiByte (UTF-16 to UTF-8), and advapi32's OpenProcessToken and
 * DuplicateTokenEx. Linux has no Windows token, so those two only hand out and check handles of
 * their own. dotnetwarranty.csproj builds this file into libkernel32.so and libadvapi32.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t wchar;

/* UTF-16 of n units (n < 0: up to and including the zero) to UTF-8 in out (NULL: only count). */
static int to_utf8(const wchar *s, int n, char *out)
{
    int len = 0;
    for (int i = 0; n < 0 || i < n; i++) {
        uint32_t c = s[i];
        unsigned char b[4];
        int k;
        if (c >= 0xD800 && c < 0xDC00 && (n < 0 || i + 1 < n) && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) { b[0] = c; k = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); k = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); k = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); k = 4; }
        if (out)
            memcpy(out + len, b, k);
        len += k;
        if (n < 0 && c == 0)
            break;
    }
    return len;
}

static char *utf8(const wchar *s)
{
    if (!s)
        return NULL;
    char *r = malloc(to_utf8(s, -1, NULL));
    to_utf8(s, -1, r);
    return r;
}

/* UTF-8 to UTF-16 in a buffer of size units, cut to fit and ended by a zero; returns the units written. */
static int from_utf8(const char *s, wchar *out, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < size - 1) {
        uint32_t c = *p < 0x80 ? *p : *p < 0xE0 ? *p & 0x1F : *p < 0xF0 ? *p & 0x0F : *p & 0x07;
        int k = *p < 0x80 ? 1 : *p < 0xE0 ? 2 : *p < 0xF0 ? 3 : 4;
        for (p++; --k > 0 && (*p & 0xC0) == 0x80; p++)
            c = c << 6 | (*p & 0x3F);
        if (c < 0x10000)
            out[n++] = c;
        else if (n + 2 <= size - 1) {
            out[n++] = 0xD800 | (c - 0x10000) >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else
            break;
    }
    out[n] = 0;
    return n;
}

typedef struct { char **v; int n; } lines_t;

static void insert_line(lines_t *l, int at, char *s)
{
    l->v = realloc(l->v, (l->n + 1) * sizeof(char *));
    memmove(l->v + at + 1, l->v + at, (l->n - at) * sizeof(char *));
    l->v[at] = s;
    l->n++;
}

static void remove_line(lines_t *l, int at)
{
    free(l->v[at]);
    memmove(l->v + at, l->v + at + 1, (l->n - at - 1) * sizeof(char *));
    l->n--;
}

static lines_t load(const char *path)
{
    lines_t l = { NULL, 0 };
    FILE *f = fopen(path, "rb");
    char *line = NULL;
    size_t cap = 0;
    ssize_t len;
    while (f && (len = getline(&line, &cap, f)) >= 0) {
        while (len > 0 && isspace((unsigned char)line[len - 1]))
            line[--len] = 0;
        insert_line(&l, l.n, strdup(line));
    }
    free(line);
    if (f)
        fclose(f);
    return l;
}

static void free_lines(lines_t *l)
{
    while (l->n)
        remove_line(l, l->n - 1);
    free(l->v);
}

static const char *skip_space(const char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    return s;
}

/* The value of "key = value" when the line's key is key, else NULL. */
static const char *key_value(const char *line, const char *key)
{
    const char *p = skip_space(line), *eq = strchr(p, '=');
    size_t n = strlen(key);
    if (!eq || *p == '[' || strncasecmp(p, key, n) != 0 || skip_space(p + n) != eq)
        return NULL;
    return skip_space(eq + 1);
}

/* The line of the section's header, or -1; *end is where the section (or the file) ends. */
static int find_section(const lines_t *l, const char *section, int *end)
{
    int start = -1;
    size_t n = strlen(section);
    for (int i = 0; i < l->n; i++) {
        const char *p = skip_space(l->v[i]);
        if (*p != '[')
            continue;
        if (start >= 0) {
            *end = i;
            return start;
        }
        p = skip_space(p + 1);
        if (strncasecmp(p, section, n) == 0 && *skip_space(p + n) == ']')
            start = i;
    }
    *end = l->n;
    return start;
}

static int find_key(const lines_t *l, int start, int end, const char *key)
{
    for (int i = start + 1; start >= 0 && i < end; i++)
        if (key_value(l->v[i], key))
            return i;
    return -1;
}

int GetPrivateProfileString(const wchar *Section, const wchar *Key, const wchar *Default, wchar *RetVal, int Size, const wchar *FilePath)
{
    char *section = utf8(Section), *key = utf8(Key), *def = Default ? utf8(Default) : strdup(""), *path = utf8(FilePath);
    lines_t l = load(path);
    const char *value = def;
    if (section && key) {
        int end, at = find_key(&l, find_section(&l, section, &end), end, key);
        if (at >= 0)
            value = key_value(l.v[at], key);
    }
    int n = Size > 0 ? from_utf8(value, RetVal, Size) : 0;
    free_lines(&l);
    free(section); free(key); free(def); free(path);
    return n;
}

long WritePrivateProfileString(const wchar *Section, const wchar *Key, const wchar *Value, const wchar *FilePath)
{
    if (!Section || !FilePath)
        return 0;
    char *section = utf8(Section), *key = utf8(Key), *value = utf8(Value), *path = utf8(FilePath);
    lines_t l = load(path);
    int end, start = find_section(&l, section, &end), at = key ? find_key(&l, start, end, key) : -1, changed = 1;
    if (!key && start >= 0)
        while (end-- > start)
            remove_line(&l, start);
    else if (key && !value && at >= 0)
        remove_line(&l, at);
    else if (key && value) {
        char *line = malloc(strlen(key) + strlen(value) + 2);
        sprintf(line, "%s=%s", key, value);
        if (at >= 0) {
            free(l.v[at]);
            l.v[at] = line;
        } else {
            if (start < 0) {
                char *header = malloc(strlen(section) + 3);
                sprintf(header, "[%s]", section);
                insert_line(&l, l.n, header);
                end = l.n;
            }
            insert_line(&l, end, line);
        }
    } else
        changed = 0;
    long ok = 1;
    if (changed) {
        FILE *f = fopen(path, "wb");
        for (int i = 0; f && i < l.n; i++)
            fprintf(f, "%s\r\n", l.v[i]);
        ok = f && fclose(f) == 0;
    }
    free_lines(&l);
    free(section); free(key); free(value); free(path);
    return ok;
}

int WideCharToMultiByte(unsigned CodePage, unsigned dwFlags, const wchar *lpWideCharStr, int cchWideChar,
                        char *lpMultiByteStr, int cbMultiByte, void *lpDefaultChar, void *lpUsedDefaultChar)
{
    if (CodePage != 65001 || !lpWideCharStr || cchWideChar == 0)
        return 0;
    int needed = to_utf8(lpWideCharStr, cchWideChar, NULL);
    if (cbMultiByte == 0)
        return needed;
    if (!lpMultiByteStr || needed > cbMultiByte)
        return 0;
    return to_utf8(lpWideCharStr, cchWideChar, lpMultiByteStr);
}

#define TOKEN_DUPLICATE 0x0002

struct token { unsigned access; int type; struct token *next; };
static struct token *issued;

static struct token *issue(unsigned access, int type)
{
    struct token *t = malloc(sizeof *t);
    t->access = access;
    t->type = type;
    t->next = issued;
    issued = t;
    return t;
}

int OpenProcessToken(void *ProcessHandle, unsigned DesiredAccess, void **TokenHandle)
{
    if (!ProcessHandle)
        return 0;
    *TokenHandle = issue(DesiredAccess, 0);
    return 1;
}

int DuplicateTokenEx(void *hExistingToken, unsigned dwDesiredAccess, void *lpTokenAttributes, int ImpersonationLevel, int TokenType, void **phNewToken)
{
    struct token *t = issued;
    while (t && (void *)t != hExistingToken)
        t = t->next;
    if (!t || !(t->access & TOKEN_DUPLICATE))
        return 0;
    *phNewToken = issue(dwDesiredAccess, TokenType);
    return 1;
}
