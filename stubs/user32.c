/* Stand-in for user32.dll's device notifications, which Linux has not: no notice is ever sent.
   Each registration for a window gets a new handle; unregistering takes any handle it gave. */
#include <stdint.h>

static intptr_t last_handle;

void *RegisterDeviceNotification(void *recipient, const void *filter, int flags)
{
    (void)filter;
    (void)flags;
    return recipient ? (void *)++last_handle : 0;
}

int UnregisterDeviceNotification(void *handle)
{
    return handle != 0;
}
