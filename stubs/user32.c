/* Stand-in for the four user32.dll calls that IxlaVo and setup make (Windows only).
   Each prints one line naming the call and its arguments and returns success. */
#include <stdio.h>
#include <stdint.h>

static void done(void) { fflush(stdout); }

int SetProcessDPIAware(void) { printf("user32: SetProcessDPIAware()\n"); done(); return 1; }

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, uintptr_t extra)
{
    printf("user32: keybd_event(vk=0x%02X, scan=%u, flags=%u, extra=%lu)\n", vk, scan, flags, (unsigned long)extra);
    done();
}

int ReleaseCapture(void) { printf("user32: ReleaseCapture()\n"); done(); return 1; }

intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l)
{
    printf("user32: SendMessage(h=0x%lx, msg=0x%X, w=%ld, l=%ld)\n", (unsigned long)h, msg, (long)w, (long)l);
    done();
    return 0;
}
