/* Stand-in for wininet.dll's InternetGetConnectedState (Windows): connected while a network
   interface other than loopback is up. Built as libwininet.so, which Mono finds for "wininet.dll". */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *flags, int reserved)
{
	struct ifaddrs *list, *ifa;
	int connected = 0;
	(void)reserved;
	if (getifaddrs(&list) == 0) {
		for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
			if ((ifa->ifa_flags & IFF_UP) && !(ifa->ifa_flags & IFF_LOOPBACK))
				connected = 1;
		freeifaddrs(list);
	}
	if (flags != NULL)
		*flags = connected ? INTERNET_CONNECTION_LAN : 0;
	return connected;
}
