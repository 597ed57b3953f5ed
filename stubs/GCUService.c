/* Stand-in for the GCU apps: MyControlCenter\GCUService, GamingCenter, ControlCenter, GamingCenterTray and
   ControlCenterTray. It runs until it is killed; with -u (the uninstaller's call) it says so and exits at once. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc > 1 && strcmp(argv[1], "-u") == 0)
    {
        printf("%s -u\n", argv[0]);
        return 0;
    }
    for (;;)
        pause();
}
