/* Stand-in for the desktop's opening of a URL, preloaded into the program by stubs/start
   (LD_PRELOAD). Mono (Process.Start with UseShellExecute) first runs the URL as a program; when
   none is found it looks up xdg-open, but Debian's Mono 6.8 then fails without running it. So here a
   URL asked for as a program (a path holding "/http://" or "/https://") is an executable file, and
   running it runs xdg-open (stubs/browser/xdg-open, first on PATH) with the URL. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *url_in(const char *path) {
    const char *url = strstr(path, "/http://");
    if (url == NULL) url = strstr(path, "/https://");
    return url == NULL ? NULL : url + 1;
}

int access(const char *path, int mode) {
    static int (*real)(const char *, int);
    if (real == NULL) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return url_in(path) != NULL ? 0 : real(path, mode);
}

int stat(const char *path, struct stat *buf) {
    static int (*real)(const char *, struct stat *);
    if (real == NULL) real = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    if (url_in(path) == NULL) return real(path, buf);
    memset(buf, 0, sizeof *buf);
    buf->st_mode = S_IFREG | 0755;
    buf->st_uid = getuid();
    buf->st_gid = getgid();
    return 0;
}

int execve(const char *path, char *const argv[], char *const envp[]) {
    static int (*real)(const char *, char *const[], char *const[]);
    if (real == NULL) real = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    const char *url = url_in(path);
    if (url == NULL) return real(path, argv, envp);
    char *const args[] = {"xdg-open", (char *)url, NULL};
    return execvpe("xdg-open", args, envp);
}
