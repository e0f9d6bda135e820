/*
 * fm: a stand-in for the Football Manager 27 host process, not a rebuild of it.
 * It only looks like the game from outside: a process named `fm` with a module named
 * game_plugin.dll mapped into its memory (as /proc/PID/maps shows it, which is where Mono's
 * Process.Modules finds modules on Linux). The mapped file is not the game module, so ObtaVo's
 * live read stops at the build-fingerprint check (GameBuild.Resolve: "Unsupported
 * game_plugin.dll fingerprint"). No player data exists behind it.
 *
 * Build: gcc -O2 -o stubs/fm stubs/fm.c
 * Run:   ./stubs/fm [path/to/game_plugin.dll] &   (default: game_plugin.dll in the working
 *        directory, created if missing); it sleeps until killed.
 */
#include <fcntl.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

int main(int argc, char **argv) {
    const char *path = argc > 1 ? argv[1] : "game_plugin.dll";
    const char *base = strrchr(path, '/');
    if (strcmp(base ? base + 1 : path, "game_plugin.dll") != 0) {
        fprintf(stderr, "fm: the mapped file must be named game_plugin.dll\n");
        return 2;
    }
    int fd = open(path, O_RDWR | O_CREAT, 0644);
    struct stat st;
    if (fd < 0 || fstat(fd, &st) != 0) { perror(path); return 1; }
    if (st.st_size == 0) {
        static const char text[] = "ObtaVo test stand-in; not a Football Manager module.\n";
        if (write(fd, text, sizeof text - 1) != (ssize_t)(sizeof text - 1)) { perror(path); return 1; }
        st.st_size = sizeof text - 1;
    }
    void *module = mmap(NULL, (size_t)st.st_size, PROT_READ, MAP_PRIVATE, fd, 0);
    if (module == MAP_FAILED) { perror("mmap"); return 1; }
    close(fd);
    printf("fm stand-in %d: %s mapped at %p\n", (int)getpid(), path, module);
    fflush(stdout);
    for (;;) pause();
}
