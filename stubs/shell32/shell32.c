/*
 * Stand-in for shell32.dll's SHGetSpecialFolderPath outside Windows, built as libshell32.so beside
 * the wshortcut of wshortcut-link (Mono loads it for DllImport("shell32.dll")). It writes the
 * folder for a CSIDL into path and returns true: the desktops (0x00, 0x10, 0x19) are
 * $HOME/Desktop, the programs menus (0x02, 0x17) $HOME/.local/share/applications, the startup
 * folders (0x07, 0x18) $HOME/.config/autostart. Any other id leaves path empty and returns false,
 * as the real call does.
 *   gcc -shared -fPIC -o libshell32.so shell32.c
 */
#include <stdio.h>
#include <stdlib.h>

#define MAX_PATH 260

int SHGetSpecialFolderPath(void *owner, char *path, int csidl, int create)
{
    const char *folder;
    const char *home = getenv("HOME");

    switch (csidl)
    {
    case 0x00: case 0x10: case 0x19:
        folder = "Desktop";
        break;
    case 0x02: case 0x17:
        folder = ".local/share/applications";
        break;
    case 0x07: case 0x18:
        folder = ".config/autostart";
        break;
    default:
        path[0] = '\0';
        return 0;
    }
    snprintf(path, MAX_PATH, "%s/%s", home != NULL ? home : "", folder);
    return 1;
}
