/*
 * Stand-in for the IP Helper API (iphlpapi.dll), for running Modem Doctor USB under
 * Mono on Linux. It is not Windows: GetAdaptersInfo lists this machine's (or this
 * network namespace's) non-loopback interfaces in the 32-bit IP_ADAPTER_INFO layout
 * that TelnetComm.GetAdapters reads; the description is the interface's alias
 * (/sys/class/net/IF/ifalias), else its name, and the address is 0.0.0.0 where the
 * interface has no IPv4 address. Records after the first lie below 2 GiB, so their
 * 32-bit Next pointers hold in a 64-bit process.
 * The route calls keep the rows this process adds here: the machine's routing table
 * is never changed. Found through LD_LIBRARY_PATH as libiphlpapi.so.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>

#define ERROR_SUCCESS              0
#define ERROR_NOT_ENOUGH_MEMORY    8
#define ERROR_BUFFER_OVERFLOW    111
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA            232
#define ERROR_NOT_FOUND         1168

/* IP_ADAPTER_INFO as a 32-bit Windows process lays it out. */
#define RECORD_SIZE   648
#define NEXT            0
#define NAME            8
#define DESCRIPTION   268
#define INDEX         412
#define ADDRESS       432
#define MAX_ADAPTERS   32

typedef struct {
	uint32_t dest, mask, policy, next_hop, if_index, type, proto, age, next_hop_as,
		metric1, metric2, metric3, metric4, metric5;
} MIB_IPFORWARDROW;

static MIB_IPFORWARDROW routes[64];
static int route_count;

typedef struct {
	char name[IF_NAMESIZE];
	char address[16];
} adapter;

static int list_adapters(adapter *list)
{
	struct ifaddrs *all, *a;
	int count = 0, i;
	if (getifaddrs(&all) != 0)
		return 0;
	for (a = all; a != NULL; a = a->ifa_next) {
		if (a->ifa_flags & IFF_LOOPBACK)
			continue;
		for (i = 0; i < count && strcmp(list[i].name, a->ifa_name) != 0; i++)
			;
		if (i == count) {
			if (count == MAX_ADAPTERS)
				continue;
			snprintf(list[i].name, sizeof list[i].name, "%s", a->ifa_name);
			strcpy(list[i].address, "0.0.0.0");
			count++;
		}
		if (a->ifa_addr != NULL && a->ifa_addr->sa_family == AF_INET && strcmp(list[i].address, "0.0.0.0") == 0)
			inet_ntop(AF_INET, &((struct sockaddr_in *)a->ifa_addr)->sin_addr, list[i].address, sizeof list[i].address);
	}
	freeifaddrs(all);
	return count;
}

static void fill(unsigned char *record, const adapter *a)
{
	char path[256];
	FILE *f;
	uint32_t index = if_nametoindex(a->name);
	memset(record, 0, RECORD_SIZE);
	snprintf((char *)record + NAME, 260, "%s", a->name);
	snprintf((char *)record + DESCRIPTION, 132, "%s", a->name);
	snprintf(path, sizeof path, "/sys/class/net/%s/ifalias", a->name);
	if ((f = fopen(path, "r")) != NULL) {
		char alias[132];
		if (fgets(alias, sizeof alias, f) != NULL) {
			alias[strcspn(alias, "\n")] = 0;
			if (alias[0])
				strcpy((char *)record + DESCRIPTION, alias);
		}
		fclose(f);
	}
	memcpy(record + INDEX, &index, 4);
	strcpy((char *)record + ADDRESS, a->address);
}

uint32_t GetAdaptersInfo(unsigned char *table, int32_t *size)
{
	static unsigned char *low;
	adapter list[MAX_ADAPTERS];
	int count = list_adapters(list), i;
	if (count == 0)
		return ERROR_NO_DATA;
	if (table == NULL || *size < RECORD_SIZE) {
		*size = RECORD_SIZE;
		return ERROR_BUFFER_OVERFLOW;
	}
	if (low == NULL) {
		low = mmap(NULL, RECORD_SIZE * MAX_ADAPTERS, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
		if (low == MAP_FAILED) {
			low = NULL;
			return ERROR_NOT_ENOUGH_MEMORY;
		}
	}
	for (i = 0; i < count; i++) {
		unsigned char *record = i == 0 ? table : low + RECORD_SIZE * (i - 1);
		uint32_t next = i + 1 < count ? (uint32_t)(uintptr_t)(low + RECORD_SIZE * i) : 0;
		fill(record, &list[i]);
		memcpy(record + NEXT, &next, 4);
	}
	return ERROR_SUCCESS;
}

uint32_t GetIpForwardTable(unsigned char *table, int32_t *size, int32_t order)
{
	int32_t needed = 4 + route_count * (int32_t)sizeof(MIB_IPFORWARDROW);
	uint32_t count = route_count;
	if (table == NULL || *size < needed) {
		*size = needed;
		return ERROR_INSUFFICIENT_BUFFER;
	}
	memcpy(table, &count, 4);
	memcpy(table + 4, routes, route_count * sizeof(MIB_IPFORWARDROW));
	return ERROR_SUCCESS;
}

uint32_t CreateIpForwardEntry(const MIB_IPFORWARDROW *row)
{
	if (route_count == (int)(sizeof routes / sizeof routes[0]))
		return ERROR_NOT_ENOUGH_MEMORY;
	routes[route_count++] = *row;
	return ERROR_SUCCESS;
}

uint32_t DeleteIpForwardEntry(const MIB_IPFORWARDROW *row)
{
	int i;
	for (i = 0; i < route_count; i++) {
		if (routes[i].dest == row->dest && routes[i].mask == row->mask && routes[i].next_hop == row->next_hop
			&& routes[i].if_index == row->if_index) {
			routes[i] = routes[--route_count];
			return ERROR_SUCCESS;
		}
	}
	return ERROR_NOT_FOUND;
}
