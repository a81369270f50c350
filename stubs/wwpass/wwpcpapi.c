/* Stand-in for the WWPass client library wwpcpapi.dll (the sign-in service's native library), as
 * called by 003_DortaLia/src/WWPassWrapper/wwpass.cs. Built as libwwpcpapi.so (stubs/native.targets)
 * and mapped for Mono by 003_DortaLia/DortaLia.dll.config.
 *
 * A session runs on a thread of its own: 100 ms after the start it reports a QR ticket through the
 * QR callback; 500 ms later it reads the description file named by the environment variable
 * WWPASS_KEY (as the user "scans" the code) and reports either the credentials or an error:
 *   puid=<user's PUID>
 *   key=<key bytes in hex>
 * or
 *   error=<code> <message>
 * A missing file, or one with neither a puid and key nor an error, is reported as error -1.
 * Stopping a session waits for its thread, so no callback comes after the stop returns; a stop
 * called from inside a callback (the caller does so on success) ends the thread after it. */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void (*qr_cb)(const char *qr, void *user);
typedef void (*auth_cb)(const char *puid, const unsigned char *key, uint32_t len, void *user);
typedef void (*error_cb)(int error, const char *description, void *user);

struct session {
    qr_cb on_qr;
    auth_cb on_auth;
    error_cb on_error;
    void *user;
    int stopped;
    int stopped_inside; /* stopped from inside a callback: the thread frees the session */
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
};

/* Waits ms milliseconds or until the session is stopped; returns non-zero when stopped. */
static int wait_or_stop(struct session *s, int ms)
{
    struct timespec until;
    int stopped;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    pthread_mutex_lock(&s->lock);
    while (!s->stopped && pthread_cond_timedwait(&s->wake, &s->lock, &until) == 0)
        ;
    stopped = s->stopped;
    pthread_mutex_unlock(&s->lock);
    return stopped;
}

static char *trim(char *t)
{
    size_t n;
    while (isspace((unsigned char)*t))
        t++;
    n = strlen(t);
    while (n > 0 && isspace((unsigned char)t[n - 1]))
        t[--n] = 0;
    return t;
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Reads the description and calls the success or the error callback. */
static void report_result(struct session *s)
{
    const char *path = getenv("WWPASS_KEY");
    char line[4096], puid[1024] = "", message[1024];
    unsigned char *key = NULL;
    uint32_t keylen = 0;
    int have_key = 0, have_error = 0, code = -1;
    FILE *f = path ? fopen(path, "r") : NULL;

    if (!f) {
        snprintf(message, sizeof message, "cannot read the credentials description '%s'", path ? path : "(WWPASS_KEY not set)");
        s->on_error(-1, message, s->user);
        return;
    }
    while (fgets(line, sizeof line, f)) {
        char *t = trim(line), *v = strchr(t, '=');
        if (!v || *t == '#')
            continue;
        *v++ = 0;
        t = trim(t);
        v = trim(v);
        if (strcmp(t, "puid") == 0) {
            snprintf(puid, sizeof puid, "%s", v);
        } else if (strcmp(t, "key") == 0) {
            size_t n = strlen(v), i;
            free(key);
            key = malloc(n / 2 + 1);
            have_key = n % 2 == 0;
            for (i = 0; have_key && i < n / 2; i++) {
                int hi = hexval(v[2 * i]), lo = hexval(v[2 * i + 1]);
                if (hi < 0 || lo < 0)
                    have_key = 0;
                key[i] = (unsigned char)(hi * 16 + lo);
            }
            keylen = (uint32_t)(n / 2);
        } else if (strcmp(t, "error") == 0) {
            char *rest;
            code = (int)strtol(v, &rest, 10);
            snprintf(message, sizeof message, "%s", trim(rest));
            have_error = 1;
        }
    }
    fclose(f);

    if (have_error)
        s->on_error(code, message, s->user);
    else if (puid[0] && have_key)
        s->on_auth(puid, key, keylen, s->user);
    else
        s->on_error(-1, "the credentials description has no puid and hex key, nor an error", s->user);
    free(key);
}

static void free_session(struct session *s)
{
    pthread_mutex_destroy(&s->lock);
    pthread_cond_destroy(&s->wake);
    free(s);
}

static void *run_session(void *arg)
{
    struct session *s = arg;
    char ticket[80];
    unsigned int r1 = (unsigned int)rand(), r2 = (unsigned int)rand();

    if (!wait_or_stop(s, 100)) {
        snprintf(ticket, sizeof ticket, "wwpass:ticket:%08x%08x:%ld", r1, r2, (long)time(NULL));
        s->on_qr(ticket, s->user);
        if (!wait_or_stop(s, 500))
            report_result(s);
    }
    if (s->stopped_inside)
        free_session(s);
    return NULL;
}

static void seed(void)
{
    srand((unsigned int)time(NULL) ^ (unsigned int)getpid());
}

void *wwpcpapi_start_authentication_session(qr_cb on_qr, auth_cb on_auth, error_cb on_error, void *user)
{
    static pthread_once_t seeded = PTHREAD_ONCE_INIT;
    struct session *s = calloc(1, sizeof *s);

    pthread_once(&seeded, seed);
    if (!s || !on_qr || !on_auth || !on_error) {
        free(s);
        return NULL;
    }
    s->on_qr = on_qr;
    s->on_auth = on_auth;
    s->on_error = on_error;
    s->user = user;
    pthread_mutex_init(&s->lock, NULL);
    pthread_cond_init(&s->wake, NULL);
    if (pthread_create(&s->thread, NULL, run_session, s) != 0) {
        free_session(s);
        return NULL;
    }
    return s;
}

void wwpcpapi_stop_authentication_session(void *handle)
{
    struct session *s = handle;
    if (!s)
        return;
    pthread_mutex_lock(&s->lock);
    s->stopped = 1;
    pthread_cond_signal(&s->wake);
    pthread_mutex_unlock(&s->lock);
    if (pthread_equal(pthread_self(), s->thread)) {
        s->stopped_inside = 1;
        pthread_detach(s->thread);
        return;
    }
    pthread_join(s->thread, NULL);
    free_session(s);
}
