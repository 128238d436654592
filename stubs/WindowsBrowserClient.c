/*
 * Stand-in for the browser client WindowsBrowserClient, the product's separate program that
 * shows a server page in a window and cannot be had here. It writes the page address and the
 * other arguments it was given as one line to its output and to WindowsBrowserClient.log beside
 * it, then stays open until it is ended, as a window would.
 */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof(path) - 32);
    if (length < 0)
        return 1;
    path[length] = '\0';
    strcpy(strrchr(path, '/') + 1, "WindowsBrowserClient.log");

    FILE *outputs[2] = { stdout, fopen(path, "a") };
    for (int o = 0; o < 2 && outputs[o]; o++) {
        for (int i = 1; i < argc; i++)
            fprintf(outputs[o], i > 1 ? " %s" : "%s", argv[i]);
        fputc('\n', outputs[o]);
        fflush(outputs[o]);
    }

    pause();
    return 0;
}
