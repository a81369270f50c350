/* Stand-in for the Windows sign-in calls on the enrolment paths: advapi32 LogonUser
 * (DortaLia/AuthHelper.cs, Impersonator.cs, ImpersonationHelper.cs), kernel32 CloseHandle on the
 * token it hands out, and netapi32 NetUserChangePassword (DortaLia/PasswordChanger.cs). Built as
 * libsignin.so (stubs/native.targets) and mapped per function for Mono by
 * 003_DortaLia/DortaLia.dll.config. The callers declare CharSet.Unicode, so the strings arrive as
 * UTF-16 (compared here as UTF-8) and Mono looks for LogonUserW and NetUserChangePasswordW first;
 * CloseHandle (CharSet.Auto or none) is looked up by its plain name.
 *
 * The accounts come from the file named by the environment variable SIGNIN_ACCOUNTS, one a line:
 *   DOMAIN\user:password
 * A line without "DOMAIN\" or with domain "." or this machine's name is a local account. A domain
 * or server name given by a caller names this machine when it is empty, ".", the host name or
 * "\\" + host name; other names are compared with the line's domain. Domain and user names ignore
 * case, passwords do not. Blank lines and lines starting with '#' are skipped.
 *
 * Mono reads a DllImport's SetLastError value from errno, so errors are left in errno. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PASSWORD 86
#define ERROR_LOGON_FAILURE 1326
#define NERR_UserNotFound 2221

#define TOKEN_BASE 0x1000
#define MAX_TOKENS 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char token_open[MAX_TOKENS];

/* UTF-16 (as Mono passes LPWStr) to a malloc'd UTF-8 string; NULL stays NULL. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0, i, o = 0;
    char *s;
    if (!w)
        return NULL;
    while (w[n])
        n++;
    s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) {
            s[o++] = (char)c;
        } else if (c < 0x800) {
            s[o++] = (char)(0xC0 | c >> 6);
            s[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            s[o++] = (char)(0xE0 | c >> 12);
            s[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            s[o++] = (char)(0xF0 | c >> 18);
            s[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            s[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    s[o] = 0;
    return s;
}

/* Whether a domain or server name (without leading backslashes) names this machine. */
static int is_local(const char *d, size_t n)
{
    char host[256] = "";
    gethostname(host, sizeof host - 1);
    return n == 0 || (n == 1 && d[0] == '.') || (n == strlen(host) && strncasecmp(d, host, n) == 0);
}

static int same_domain(const char *line_domain, size_t line_len, const char *asked)
{
    size_t n;
    if (!asked)
        asked = "";
    while (*asked == '\\')
        asked++;
    n = strlen(asked);
    if (is_local(line_domain, line_len))
        return is_local(asked, n);
    return n == line_len && strncasecmp(asked, line_domain, n) == 0;
}

/* Reads the whole accounts file; NULL when it cannot be read. */
static char *read_accounts(void)
{
    const char *path = getenv("SIGNIN_ACCOUNTS");
    FILE *f = path ? fopen(path, "rb") : NULL;
    char *text;
    long n;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc((size_t)n + 1);
    n = (long)fread(text, 1, (size_t)n, f);
    text[n] = 0;
    fclose(f);
    return text;
}

/* Finds the account's line in text; sets *pw and *pwlen to its password. Returns the line's start
 * or NULL. */
static char *find_account(char *text, const char *domain, const char *user, char **pw, size_t *pwlen)
{
    char *line = text;
    while (line && *line) {
        char *end = strchr(line, '\n'), *colon, *slash, *name;
        size_t len = end ? (size_t)(end - line) : strlen(line);
        if (len > 0 && line[len - 1] == '\r')
            len--;
        colon = memchr(line, ':', len);
        if (*line != '#' && colon) {
            slash = memchr(line, '\\', (size_t)(colon - line));
            name = slash ? slash + 1 : line;
            if (same_domain(line, slash ? (size_t)(slash - line) : 0, domain)
                && strlen(user) == (size_t)(colon - name) && strncasecmp(name, user, (size_t)(colon - name)) == 0) {
                *pw = colon + 1;
                *pwlen = len - (size_t)(colon + 1 - line);
                return line;
            }
        }
        line = end ? end + 1 : NULL;
    }
    return NULL;
}

static int password_is(const char *pw, size_t pwlen, const char *given)
{
    return given && strlen(given) == pwlen && memcmp(pw, given, pwlen) == 0;
}

int LogonUserW(const uint16_t *user, const uint16_t *domain, const uint16_t *password, int logon_type,
               int logon_provider, intptr_t *token)
{
    char *u = utf8(user), *d = utf8(domain), *p = utf8(password), *text = read_accounts(), *pw;
    size_t pwlen;
    int ok = 0, i, err = ERROR_LOGON_FAILURE;
    (void)logon_type;
    (void)logon_provider;

    if (text && u && find_account(text, d, u, &pw, &pwlen) && password_is(pw, pwlen, p)) {
        err = ERROR_NOT_ENOUGH_MEMORY;
        pthread_mutex_lock(&lock);
        for (i = 0; i < MAX_TOKENS && !ok; i++) {
            if (!token_open[i]) {
                token_open[i] = 1;
                *token = TOKEN_BASE + i;
                ok = 1;
            }
        }
        pthread_mutex_unlock(&lock);
    }
    free(u);
    free(d);
    free(p);
    free(text);
    errno = ok ? 0 : err;
    return ok;
}

int CloseHandle(intptr_t handle)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (handle >= TOKEN_BASE && handle < TOKEN_BASE + MAX_TOKENS && token_open[handle - TOKEN_BASE]) {
        token_open[handle - TOKEN_BASE] = 0;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    errno = ok ? 0 : ERROR_INVALID_HANDLE;
    return ok;
}

uint32_t NetUserChangePasswordW(const uint16_t *domain, const uint16_t *user, const uint16_t *old_password,
                                const uint16_t *new_password)
{
    char *d = utf8(domain), *u = utf8(user), *o = utf8(old_password), *n = utf8(new_password);
    char *text = read_accounts(), *pw, *tmp = NULL;
    const char *path = getenv("SIGNIN_ACCOUNTS");
    size_t pwlen;
    uint32_t status = NERR_UserNotFound;
    FILE *f;

    if (text && u && find_account(text, d, u, &pw, &pwlen)) {
        status = ERROR_INVALID_PASSWORD;
        if (password_is(pw, pwlen, o) && n) {
            /* Rewrite the file with the new password in place of the old one. */
            status = ERROR_ACCESS_DENIED;
            tmp = malloc(strlen(path) + 5);
            sprintf(tmp, "%s.new", path);
            f = fopen(tmp, "wb");
            if (f) {
                fwrite(text, 1, (size_t)(pw - text), f);
                fputs(n, f);
                fputs(pw + pwlen, f);
                if (fclose(f) == 0 && rename(tmp, path) == 0)
                    status = 0;
                else
                    remove(tmp);
            }
        }
    }
    free(d);
    free(u);
    free(o);
    free(n);
    free(text);
    free(tmp);
    return status;
}
