/*
 * A plain stand-in for MetaTrader 5's terminal (terminal64.exe), which these machines lack.
 * It does only what MT5's first start does for discovery: it makes its data folder under the
 * user's application data, MetaQuotes/Terminal/<32 uppercase hex characters from its own folder
 * path>, with MQL5/ inside and a UTF-16LE origin.txt (with BOM) naming its own folder; with
 * /portable it makes MQL5/ beside itself instead, as a portable terminal. It prints the /config:
 * profile it was given and stays open until it is closed (SIGTERM or SIGINT). No EA runs in it.
 *
 * It is a native program, so a running one is seen under its own name ("terminal64") with this
 * file as its main module, as MT5 is on Windows. Build it beside itself:
 *     gcc -O2 -o stubs/mt5/terminal64.exe stubs/mt5/terminal64.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

static void fail(const char *what, const char *path)
{
    fprintf(stderr, "terminal64 stand-in: %s %s: %s\n", what, path, strerror(errno));
    exit(1);
}

/* mkdir -p */
static void make_dirs(char *path)
{
    for (char *p = path + 1; ; p++) {
        if (*p != '/' && *p != '\0') continue;
        char c = *p;
        *p = '\0';
        if (mkdir(path, 0777) != 0 && errno != EEXIST) fail("cannot make", path);
        *p = c;
        if (c == '\0') return;
    }
}

/* 64-bit FNV-1a over the bytes, from the given starting value. */
static uint64_t fnv1a(const char *s, uint64_t h)
{
    for (; *s; s++) h = (h ^ (unsigned char)*s) * 1099511628211ULL;
    return h;
}

static void put16(FILE *f, unsigned u)
{
    fputc(u & 0xff, f);
    fputc(u >> 8, f);
}

/* Writes the UTF-8 text as UTF-16LE; a malformed byte becomes U+FFFD. */
static void write_utf16le(FILE *f, const unsigned char *s)
{
    while (*s) {
        unsigned c = *s, n = 0;
        if (c < 0x80) n = 0;
        else if ((c & 0xe0) == 0xc0) { n = 1; c &= 0x1f; }
        else if ((c & 0xf0) == 0xe0) { n = 2; c &= 0x0f; }
        else if ((c & 0xf8) == 0xf0) { n = 3; c &= 0x07; }
        else { put16(f, 0xfffd); s++; continue; }
        unsigned i = 1;
        for (; i <= n && (s[i] & 0xc0) == 0x80; i++) c = (c << 6) | (s[i] & 0x3f);
        if (i <= n) { put16(f, 0xfffd); s += i; continue; }
        s += n + 1;
        if (c >= 0x10000) {
            c -= 0x10000;
            put16(f, 0xd800 | (c >> 10));
            put16(f, 0xdc00 | (c & 0x3ff));
        } else put16(f, c);
    }
}

static void on_close(int sig)
{
    (void)sig;
    _exit(0);
}

int main(int argc, char **argv)
{
    struct sigaction sa = { .sa_handler = on_close };
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);

    char here[PATH_MAX];
    ssize_t len = readlink("/proc/self/exe", here, sizeof here - 1);
    if (len < 0) fail("cannot read", "/proc/self/exe");
    here[len] = '\0';
    *strrchr(here, '/') = '\0';

    int portable = 0;
    const char *config = NULL;
    for (int i = 1; i < argc; i++) {
        if (strcasecmp(argv[i], "/portable") == 0) portable = 1;
        else if (strncasecmp(argv[i], "/config:", 8) == 0) config = argv[i] + 8;
    }

    char path[PATH_MAX + 200];
    if (portable) {
        snprintf(path, sizeof path, "%s/MQL5", here);
        make_dirs(path);
    } else {
        const char *xdg = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
        char base[PATH_MAX];
        if (xdg && *xdg) snprintf(base, sizeof base, "%s", xdg);
        else snprintf(base, sizeof base, "%s/.config", home ? home : "");
        uint64_t h1 = fnv1a(here, 14695981039346656037ULL), h2 = fnv1a(here, h1);
        char data[PATH_MAX + 100];
        snprintf(data, sizeof data, "%s/MetaQuotes/Terminal/%016llX%016llX", base, (unsigned long long)h1, (unsigned long long)h2);
        snprintf(path, sizeof path, "%s/MQL5", data);
        make_dirs(path);

        /* Written whole to a temporary file, then renamed, so no reader sees half of it. */
        char tmp[PATH_MAX + 200], origin[PATH_MAX + 200];
        snprintf(tmp, sizeof tmp, "%s/origin.txt.%ld.tmp", data, (long)getpid());
        snprintf(origin, sizeof origin, "%s/origin.txt", data);
        FILE *f = fopen(tmp, "wb");
        if (!f) fail("cannot write", tmp);
        put16(f, 0xfeff);
        write_utf16le(f, (const unsigned char *)here);
        if (fclose(f) != 0) fail("cannot write", tmp);
        if (rename(tmp, origin) != 0) fail("cannot write", origin);
    }

    if (config && *config) {
        char profile[PATH_MAX];
        snprintf(profile, sizeof profile, "%s", config + (*config == '"'));
        size_t n = strlen(profile);
        if (n > 0 && profile[n - 1] == '"') profile[n - 1] = '\0';
        if (*profile) {
            printf("terminal64 stand-in: /config:%s\n", profile);
            FILE *f = fopen(profile, "rb");
            if (f) {
                char buf[4096];
                size_t got;
                while ((got = fread(buf, 1, sizeof buf, f)) > 0) fwrite(buf, 1, got, stdout);
                fclose(f);
            }
        }
    }
    fflush(stdout);

    for (;;) pause();
}
