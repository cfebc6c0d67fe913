/* Shared by the native stand-ins (see README): UTF-16 strings as Windows passes them, and running
 * a program with its output captured. */
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

/* A new UTF-8 copy of a UTF-16 string (BMP characters); the caller frees it. */
static inline char *utf16_to_utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(3 * n + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return s;
}

/* Writes UTF-8 text of n bytes as a terminated UTF-16 string at out; returns the next free place. */
static inline uint16_t *utf8_to_utf16(const char *s, size_t n, uint16_t *out)
{
    const unsigned char *u = (const unsigned char *)s;
    for (size_t i = 0; i < n; i++) {
        if (u[i] < 0x80) *out++ = u[i];
        else if ((u[i] & 0xE0) == 0xC0 && i + 1 < n) { *out++ = (uint16_t)((u[i] & 0x1F) << 6 | (u[i + 1] & 0x3F)); i += 1; }
        else if ((u[i] & 0xF0) == 0xE0 && i + 2 < n) { *out++ = (uint16_t)((u[i] & 0x0F) << 12 | (u[i + 1] & 0x3F) << 6 | (u[i + 2] & 0x3F)); i += 2; }
        else *out++ = '?';
    }
    *out++ = 0;
    return out;
}

/* Runs argv[0] from PATH; its standard output goes to out (terminated), its errors are dropped.
 * Returns its exit status, or -1 when it could not run. */
static inline int run_capture(char *const argv[], char *out, size_t size)
{
    int fds[2];
    if (pipe(fds) != 0) return -1;
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 1);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", 1 /* O_WRONLY */, 0);
    posix_spawn_file_actions_addclose(&actions, fds[0]);
    pid_t pid;
    int spawned = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(fds[1]);
    size_t used = 0;
    ssize_t got;
    while (spawned == 0 && (got = read(fds[0], out + used, size - 1 - used)) > 0) used += (size_t)got;
    close(fds[0]);
    out[used] = 0;
    int status;
    if (spawned != 0 || waitpid(pid, &status, 0) < 0) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}
