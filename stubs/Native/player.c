/* Stands in for the desktop music players QQ Music and KuGou (built twice, as QQMusic and KuGou,
 * so the process has that name). Like the real ones it keeps the play position in milliseconds as
 * an int32 in its memory, advancing while playing, and publishes its media session: its line in
 * the stand-in session file named by FENREREN_MEDIA_SESSIONS (see stubs/WindowsMedia), rewritten
 * every 500 ms and on each change.
 *   QQMusic "title" "artist" durationMs [startMs]
 * Commands on stdin: pause | play | seek MS | song TITLE|ARTIST|DURMS (a new song, counted in new
 * memory) | quit. The song repeats at its end; quitting or SIGTERM removes the session. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <libgen.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

static char app[64], title[256], artist[256];
static volatile int32_t *counter;     /* the position the player itself plays from */
static int32_t duration, base;        /* position at `since` */
static int64_t since;
static int playing = 1;
static volatile sig_atomic_t stop;

static int64_t ms(clockid_t c) { struct timespec t; clock_gettime(c, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }

static void tick(void)
{
    int64_t p = base + (playing ? ms(CLOCK_MONOTONIC) - since : 0);
    if (duration > 0 && p >= duration) { base = 0; since = ms(CLOCK_MONOTONIC); p = 0; }
    *counter = (int32_t)p;
}

static void set_pos(int32_t p) { base = p; since = ms(CLOCK_MONOTONIC); *counter = p; }

static void new_song(const char *t, const char *a, int32_t dur, int32_t start)
{
    snprintf(title, sizeof title, "%s", t);
    snprintf(artist, sizeof artist, "%s", a);
    duration = dur;
    counter = calloc(16, sizeof(int32_t)); /* the old song's counter stays where it was */
    set_pos(start);
}

static void esc(FILE *f, const char *s)
{
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') fprintf(f, "\\%c", *s);
        else if ((unsigned char)*s < 0x20) fprintf(f, "\\u%04x", *s);
        else fputc(*s, f);
    }
}

/* Rewrites the session file keeping the other players' lines; `alive` 0 drops this one. */
static void publish(int alive)
{
    const char *path = getenv("FENREREN_MEDIA_SESSIONS");
    if (!path || !*path) return;
    char tmp[4096], lockp[4096], line[2048], key[128];
    snprintf(tmp, sizeof tmp, "%s.%s.tmp", path, app);
    snprintf(lockp, sizeof lockp, "%s.lock", path);
    snprintf(key, sizeof key, "{\"appId\":\"%s\"", app);
    int lk = open(lockp, O_RDWR | O_CREAT | O_CLOEXEC, 0644);
    if (lk >= 0) flock(lk, LOCK_EX);
    FILE *in = fopen(path, "r"), *out = fopen(tmp, "w");
    if (out) {
        int n = 0;
        fputs("[\n", out);
        while (in && fgets(line, sizeof line, in)) {
            if (strncmp(line, "{\"appId\":", 9) != 0 || strncmp(line, key, strlen(key)) == 0) continue;
            size_t l = strlen(line);
            while (l && (line[l - 1] == '\n' || line[l - 1] == ',')) line[--l] = 0;
            fprintf(out, "%s%s", n++ ? ",\n" : "", line);
        }
        if (alive) {
            fprintf(out, "%s%s,\"title\":\"", n++ ? ",\n" : "", key);
            esc(out, title);
            fputs("\",\"artist\":\"", out);
            esc(out, artist);
            fprintf(out, "\",\"album\":\"\",\"status\":\"%s\",\"positionMs\":%d,\"durationMs\":%d,\"updatedAt\":%lld}",
                    playing ? "Playing" : "Paused", *counter, duration, (long long)ms(CLOCK_REALTIME));
        }
        fputs("\n]\n", out);
        fclose(out);
        rename(tmp, path);
    }
    if (in) fclose(in);
    if (lk >= 0) close(lk);
}

static void on_term(int sig) { (void)sig; stop = 1; }

int main(int argc, char **argv)
{
    if (argc < 4) { fprintf(stderr, "usage: %s title artist durationMs [startMs]\n", argv[0]); return 2; }
    snprintf(app, sizeof app, "%s.exe", basename(argv[0]));
    new_song(argv[1], argv[2], atoi(argv[3]), argc > 4 ? atoi(argv[4]) : 0);
    signal(SIGTERM, on_term);
    signal(SIGINT, on_term);
    setvbuf(stdout, NULL, _IOLBF, 0);
    setvbuf(stdin, NULL, _IONBF, 0); /* fgets takes one line, the rest stays for poll */
    printf("%s playing at %p\n", app, (void *)counter);
    int64_t next_pub = 0;
    int in_open = 1;
    char cmd[1024];
    while (!stop) {
        struct pollfd pf = { 0, POLLIN, 0 };
        if (in_open && poll(&pf, 1, 10) > 0) {
            if (!fgets(cmd, sizeof cmd, stdin)) { in_open = 0; continue; }
            cmd[strcspn(cmd, "\r\n")] = 0;
            tick();
            if (!strcmp(cmd, "pause")) { set_pos(*counter); playing = 0; }
            else if (!strcmp(cmd, "play")) { set_pos(*counter); playing = 1; }
            else if (!strncmp(cmd, "seek ", 5)) set_pos(atoi(cmd + 5));
            else if (!strncmp(cmd, "song ", 5)) {
                char *t = cmd + 5, *a = strchr(t, '|'), *d = a ? strchr(a + 1, '|') : NULL;
                if (!d) { printf("song TITLE|ARTIST|DURMS\n"); continue; }
                *a++ = 0; *d++ = 0;
                new_song(t, a, atoi(d), 0);
                printf("%s playing at %p\n", app, (void *)counter);
            }
            else if (!strcmp(cmd, "quit")) break;
            else if (*cmd) { printf("pause | play | seek MS | song TITLE|ARTIST|DURMS | quit\n"); continue; }
            next_pub = 0;
        } else if (!in_open) usleep(10000);
        tick();
        if (ms(CLOCK_MONOTONIC) >= next_pub) { publish(1); next_pub = ms(CLOCK_MONOTONIC) + 500; }
    }
    publish(0);
    return 0;
}
