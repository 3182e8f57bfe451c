/*
 * Encrypt.c - a stand-in for the native PGP SDK library (Encrypt.dll), written
 * for this project. It implements the entry points the plug-in calls through
 * P/Invoke on top of GnuPG: each call runs gpg in a fresh temporary home
 * folder, imports the key ring files it is given, does its work and removes
 * the folder again. Calls return 0 on success; otherwise getError() tells why.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libEncrypt.so Encrypt.c
 */
#define _XOPEN_SOURCE 700

#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

#define MAX_ARGS 40

static char SKIP[] = "(skip)"; /* an argument to leave out of gpg's command line */

static char last_error[4096];

typedef struct {
    char home[1024];     /* temporary GnuPG home folder */
    char passfile[1100]; /* passphrase file inside it, or "" */
    int quiet;           /* pass --quiet to gpg */
} session;

static const char *str(const char *s) { return s ? s : ""; }

static int fail(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(last_error, sizeof last_error, fmt, ap);
    va_end(ap);
    return 1;
}

/* Runs argv[0] with argv (no shell), stdin/stdout on /dev/null. Returns the
 * exit status (or -1); on failure, stderr's text is kept for getError. */
static int run(char *const argv[])
{
    char out[sizeof last_error];
    size_t len = 0;
    int fds[2], status;
    pid_t pid;
    ssize_t n;

    if (pipe(fds) != 0)
        return fail("pipe failed: %s", strerror(errno)), -1;
    pid = fork();
    if (pid < 0) {
        close(fds[0]);
        close(fds[1]);
        return fail("fork failed: %s", strerror(errno)), -1;
    }
    if (pid == 0) {
        int null = open("/dev/null", O_RDWR);
        dup2(null, 0);
        dup2(null, 1);
        dup2(fds[1], 2);
        close(fds[0]);
        close(fds[1]);
        if (null > 2)
            close(null);
        execvp(argv[0], argv);
        fprintf(stderr, "cannot run %s: %s\n", argv[0], strerror(errno));
        _exit(127);
    }
    close(fds[1]);
    for (;;) { /* keep reading to the end so gpg never blocks on a full pipe */
        char chunk[1024];
        n = read(fds[0], chunk, sizeof chunk);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            break;
        if (len + 1 < sizeof out) {
            size_t take = (size_t)n < sizeof out - 1 - len ? (size_t)n : sizeof out - 1 - len;
            memcpy(out + len, chunk, take);
            len += take;
        }
    }
    close(fds[0]);
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR)
            return fail("waiting for %s failed: %s", argv[0], strerror(errno)), -1;

    status = WIFEXITED(status) ? WEXITSTATUS(status) : -1;
    if (status != 0) {
        while (len > 0 && (out[len - 1] == '\n' || out[len - 1] == '\r'))
            len--;
        out[len] = '\0';
        if (len > 0)
            fail("%s", out);
        else
            fail("%s failed (exit status %d)", argv[0], status);
    }
    return status;
}

/* Runs gpg in the session's home with the common options, then the given
 * NULL-terminated arguments (any SKIP left out). Returns 0 on success. */
static int gpg(const session *s, ...)
{
    char *argv[MAX_ARGS];
    int n = 0;
    char *arg;
    va_list ap;

    argv[n++] = "gpg";
    argv[n++] = "--homedir";
    argv[n++] = (char *)s->home;
    argv[n++] = "--batch";
    argv[n++] = "--no-tty";
    if (s->quiet)
        argv[n++] = "--quiet";
    argv[n++] = "--yes";
    argv[n++] = "--auto-key-locate";
    argv[n++] = "local";
    argv[n++] = "--pinentry-mode";
    argv[n++] = "loopback";
    if (s->passfile[0]) {
        argv[n++] = "--passphrase-file";
        argv[n++] = (char *)s->passfile;
    }
    va_start(ap, s);
    while ((arg = va_arg(ap, char *)) != NULL && n < MAX_ARGS - 1)
        if (arg != SKIP)
            argv[n++] = arg;
    va_end(ap);
    argv[n] = NULL;
    return run(argv) != 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st; (void)flag; (void)ftw;
    remove(path);
    return 0;
}

/* Ends the session's agent and removes its home folder; keeps last_error. */
static void session_close(session *s)
{
    char saved[sizeof last_error];
    char *kill_agent[] = { "gpgconf", "--homedir", s->home, "--kill", "gpg-agent", NULL };

    memcpy(saved, last_error, sizeof saved);
    run(kill_agent);
    memcpy(last_error, saved, sizeof saved);
    nftw(s->home, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
}

/* Makes the temporary home, writes the passphrase file (when pass is not
 * NULL) and imports the key ring files that are named. Returns 0 on success;
 * on failure nothing is left behind. */
static int session_open(session *s, const char *pass, const char *pubkey, const char *prikey)
{
    const char *tmp = getenv("TMPDIR");
    const char *rings[2] = { str(pubkey), str(prikey) };
    int i, fd;

    last_error[0] = '\0';
    s->passfile[0] = '\0';
    s->quiet = 1;
    snprintf(s->home, sizeof s->home, "%s/pgpsdk.XXXXXX", tmp && *tmp ? tmp : "/tmp");
    if (!mkdtemp(s->home))
        return fail("cannot create a temporary folder in %s: %s", tmp && *tmp ? tmp : "/tmp", strerror(errno));

    if (pass) {
        snprintf(s->passfile, sizeof s->passfile, "%s/passphrase", s->home);
        fd = open(s->passfile, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 || write(fd, pass, strlen(pass)) != (ssize_t)strlen(pass) || write(fd, "\n", 1) != 1) {
            fail("cannot write the passphrase file: %s", strerror(errno));
            if (fd >= 0)
                close(fd);
            session_close(s);
            return 1;
        }
        close(fd);
    }
    for (i = 0; i < 2; i++) {
        char ring[4096], *c;

        /* older steps join the ring folder and file with a backslash */
        snprintf(ring, sizeof ring, "%s", rings[i]);
        for (c = ring; *c; c++)
            if (*c == '\\')
                *c = '/';
        if (ring[0] && gpg(s, "--import", "--", ring, (char *)NULL)) {
            session_close(s);
            return 1;
        }
    }
    return 0;
}

static const char *cipher_name(int algo)
{
    switch (algo) {
    case 1:  return "IDEA";
    case 2:  return "3DES";
    case 3:  return "CAST5";
    case 4:  return "BLOWFISH";
    case 7:  return "AES";
    case 8:  return "AES192";
    case 9:  return "AES256";
    case 10: return "TWOFISH";
    default: return NULL;
    }
}

int initPGPSDK(void)
{
    return 0;
}

int shutPGPSDK(void)
{
    return 0;
}

int encryptC(const char *ifile, const char *ofile, const char *pass, int algo, int armor, int compress)
{
    const char *cipher = cipher_name(algo);
    session s;
    int rc;

    if (!cipher)
        return fail("unsupported cipher algorithm %d", algo);
    if (session_open(&s, str(pass), NULL, NULL))
        return 1;
    /* gpg 2.2 takes -c's data cipher from --cipher-algo and the key packet's
     * from --s2k-cipher-algo; set both so the requested one is really used. */
    rc = gpg(&s, "--cipher-algo", cipher, "--s2k-cipher-algo", cipher,
             armor ? "--armor" : "--no-armor", compress ? SKIP : "-z", compress ? SKIP : "0",
             "-c", "-o", str(ofile), "--", str(ifile), (char *)NULL);
    session_close(&s);
    return rc;
}

int encryptP(const char *ifile, const char *ofile, const char *email, const char *pubkey,
             const char *prikey, int armor, int compress)
{
    session s;
    int rc;

    if (session_open(&s, NULL, pubkey, prikey))
        return 1;
    rc = gpg(&s, "--trust-model", "always", armor ? "--armor" : "--no-armor",
             compress ? SKIP : "-z", compress ? SKIP : "0", "-e", "-r", str(email),
             "-o", str(ofile), "--", str(ifile), (char *)NULL);
    session_close(&s);
    return rc;
}

int decryptC(const char *ifile, const char *ofile, const char *pass)
{
    session s;
    int rc;

    if (session_open(&s, str(pass), NULL, NULL))
        return 1;
    rc = gpg(&s, "-d", "-o", str(ofile), "--", str(ifile), (char *)NULL);
    session_close(&s);
    return rc;
}

/* The key to decrypt with is the one the message names; email is not needed. */
int decryptP(const char *ifile, const char *ofile, const char *email, const char *pass,
             const char *pubkey, const char *prikey)
{
    session s;
    int rc;

    (void)email;
    if (session_open(&s, str(pass), pubkey, prikey))
        return 1;
    s.quiet = 0; /* --quiet would hide "Bad passphrase" behind "No secret key" */
    rc = gpg(&s, "--trust-model", "always", "-d", "-o", str(ofile), "--", str(ifile), (char *)NULL);
    session_close(&s);
    return rc;
}

char *getError(void)
{
    return strdup(last_error);
}
