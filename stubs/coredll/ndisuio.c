/*
 * Stand-in for the Windows CE core library's CreateFile, CloseHandle and DeviceIoControl as far as
 * they reach the NDISUIO Wi-Fi driver ("UIO1:"), for src/Ndisuio/NdisuioManager.
 *
 * One adapter. The access points in range are the lines of the file named by WLAN_SCAN (aps.txt in
 * the working folder when unset; no file: nothing in range), read again at every BSSID_LIST query:
 *   <mac: 12 hex digits> <rssi dBm> <privacy 0|1> <infra|adhoc> <ssid: rest of line>
 * '#' starts a comment. The adapter's own address comes from WLAN_MAC (12 hex digits).
 * SSID, INFRASTRUCTURE_MODE and AUTHENTICATION_MODE remember what was set; BSSID_LIST_SCAN and
 * SET_ETHER_TYPE succeed; anything else fails. Errors are left in errno, where Mono takes the
 * Win32 error from for SetLastError=true.
 *
 * Layouts and values: shared/ndisuio.md. Strings from Mono arrive as UTF-8 char*; the device name
 * inside the OID structures is UTF-16.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND		2
#define ERROR_INVALID_HANDLE		6
#define ERROR_NOT_SUPPORTED		50
#define ERROR_INVALID_PARAMETER		87
#define ERROR_INSUFFICIENT_BUFFER	122
#define ERROR_NO_MORE_ITEMS		259

#define IOCTL_NDISUIO_QUERY_OID_VALUE	0x0012C804
#define IOCTL_NDISUIO_QUERY_BINDING	0x0012C80C
#define IOCTL_NDISUIO_SET_OID_VALUE	0x0012C814
#define IOCTL_NDISUIO_SET_ETHER_TYPE	0x0012C818

#define OID_802_3_CURRENT_ADDRESS	0x01010102
#define OID_802_11_SSID			0x0D010102
#define OID_802_11_INFRASTRUCTURE_MODE	0x0D010108
#define OID_802_11_AUTHENTICATION_MODE	0x0D010118
#define OID_802_11_BSSID_LIST_SCAN	0x0D01011A
#define OID_802_11_BSSID_LIST		0x0D010217

/* NDISUIO_QUERY_OID and NDISUIO_SET_OID */
typedef struct {
	uint32_t Oid;
	uint16_t *ptcDeviceName;
	uint8_t Data[4];
} NDISUIO_OID;

typedef struct {
	uint32_t BindingIndex;
	uint32_t DeviceNameOffset;
	uint32_t DeviceNameLength;
	uint32_t DeviceDescrOffset;
	uint32_t DeviceDescrLength;
} NDISUIO_QUERY_BINDING;

typedef struct {
	uint32_t SsidLength;
	uint8_t Ssid[32];
} NDIS_802_11_SSID;

/* NDIS_WLAN_BSSID_EX up to its IEs */
typedef struct {
	uint32_t Length;
	uint8_t MacAddress[6];
	uint8_t Reserved[2];
	NDIS_802_11_SSID Ssid;
	uint32_t Privacy;
	int32_t Rssi;
	uint32_t NetworkTypeInUse;
	struct {
		uint32_t Length, BeaconPeriod, ATIMWindow, DSConfig;
		struct { uint32_t Length, HopPattern, HopSet, DwellTime; } FHConfig;
	} Configuration;
	uint32_t InfrastructureMode;
	uint8_t SupportedRates[16];
	uint32_t IELength;
} NDIS_WLAN_BSSID_EX;

#define DEVICE_FILE	"UIO1:"
#define DEVICE_HANDLE	((void *)0x55494f31)
static const char adapter_name[] = "WLAN1";
static const char adapter_descr[] = "Wireless LAN adapter";

static int device_open = 0;
static NDIS_802_11_SSID current_ssid;
static uint32_t current_mode = 1;	/* Ndis802_11Infrastructure */
static uint32_t current_auth = 0;	/* Ndis802_11AuthModeOpen */

void *CreateFile(const char *name, uint32_t access, uint32_t share, uint32_t security,
	uint32_t disposition, uint32_t flags, int32_t template_file)
{
	if (name == NULL || strcmp(name, DEVICE_FILE) != 0) {
		errno = ERROR_FILE_NOT_FOUND;
		return (void *)-1;	/* INVALID_HANDLE_VALUE */
	}
	device_open = 1;
	errno = 0;
	return DEVICE_HANDLE;
}

int CloseHandle(void *handle)
{
	if (handle != DEVICE_HANDLE || !device_open) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	device_open = 0;
	errno = 0;
	return 1;
}

/* The name is read only as far as it matches the adapter's, so it need not end in a zero. */
static int is_adapter(const uint16_t *name)
{
	size_t i;
	if (name == NULL)
		return 0;
	for (i = 0; i < sizeof adapter_name - 1; i++)
		if (name[i] != (uint16_t)adapter_name[i])
			return 0;
	return 1;
}

static void put_utf16(uint8_t *dest, const char *s)
{
	uint16_t c;
	size_t i;
	for (i = 0; i <= strlen(s); i++) {
		c = (uint8_t)s[i];
		memcpy(dest + 2 * i, &c, 2);
	}
}

static int query_binding(uint8_t *in, int in_size, uint8_t *out, int out_size, int *returned)
{
	NDISUIO_QUERY_BINDING binding;
	uint32_t name_len = 2 * sizeof adapter_name, descr_len = 2 * sizeof adapter_descr;
	uint32_t total = sizeof binding + name_len + descr_len;

	if (in == NULL || in_size < (int)sizeof binding)
		return ERROR_INVALID_PARAMETER;
	memcpy(&binding, in, sizeof binding);
	if (binding.BindingIndex > 0)
		return ERROR_NO_MORE_ITEMS;
	if (out == NULL || out_size < (int)total)
		return ERROR_INSUFFICIENT_BUFFER;

	/* Lengths in bytes, each counting the name's terminating zero, as NDISUIO gives them. */
	binding.DeviceNameOffset = sizeof binding;
	binding.DeviceNameLength = name_len;
	binding.DeviceDescrOffset = sizeof binding + name_len;
	binding.DeviceDescrLength = descr_len;
	memcpy(out, &binding, sizeof binding);
	put_utf16(out + binding.DeviceNameOffset, adapter_name);
	put_utf16(out + binding.DeviceDescrOffset, adapter_descr);
	*returned = total;
	return 0;
}

static int parse_mac(const char *s, uint8_t *mac)
{
	int i;
	unsigned int b;
	for (i = 0; i < 6; i++) {
		if (sscanf(s + 2 * i, "%2x", &b) != 1)
			return 0;
		mac[i] = (uint8_t)b;
	}
	return strlen(s) >= 12;
}

/* Appends an information element; returns its size. */
static size_t put_ie(uint8_t *dest, uint8_t id, const void *body, uint8_t len)
{
	dest[0] = id;
	dest[1] = len;
	memcpy(dest + 2, body, len);
	return 2 + len;
}

/*
 * Builds one NDIS_WLAN_BSSID_EX at dest (room bytes free) from a WLAN_SCAN line. Returns the
 * entry's length, 0 for a line that is not an access point, -1 when it does not fit.
 */
static long put_bssid(uint8_t *dest, size_t room, char *line)
{
	static const uint8_t rates[] = { 0x82, 0x84, 0x8b, 0x96, 0x0c, 0x12, 0x18, 0x24 };
	static const uint8_t rsn[] = { 0x01, 0x00, 0x00, 0x0f, 0xac, 0x04, 0x01, 0x00, 0x00, 0x0f,
		0xac, 0x04, 0x01, 0x00, 0x00, 0x0f, 0xac, 0x02, 0x00, 0x00 };
	uint8_t ies[2 * 255 + 64], mac[6], channel = 6;
	char macstr[13], mode[8];
	int rssi, privacy, ssid_start = 0;
	size_t ssid_len, ie_len = 12, len;	/* NDIS_802_11_FIXED_IEs come first */
	NDIS_WLAN_BSSID_EX b;
	char *ssid, *p;

	if ((p = strchr(line, '#')) != NULL)
		*p = '\0';
	if (sscanf(line, " %12s %d %d %7s %n", macstr, &rssi, &privacy, mode, &ssid_start) < 4
		|| ssid_start == 0 || !parse_mac(macstr, mac) || (privacy != 0 && privacy != 1)
		|| (strcmp(mode, "infra") != 0 && strcmp(mode, "adhoc") != 0))
		return 0;
	ssid = line + ssid_start;
	ssid_len = strcspn(ssid, "\r\n");
	while (ssid_len > 0 && (ssid[ssid_len - 1] == ' ' || ssid[ssid_len - 1] == '\t'))
		ssid_len--;
	if (ssid_len > 32)
		ssid_len = 32;

	memset(&b, 0, sizeof b);
	memcpy(b.MacAddress, mac, 6);
	b.Ssid.SsidLength = ssid_len;
	memcpy(b.Ssid.Ssid, ssid, ssid_len);
	b.Privacy = privacy;
	b.Rssi = rssi;
	b.NetworkTypeInUse = 3;	/* Ndis802_11OFDM24 */
	b.Configuration.Length = sizeof b.Configuration;
	b.Configuration.BeaconPeriod = 100;
	b.Configuration.DSConfig = 2437000;	/* kHz, channel 6 */
	b.Configuration.FHConfig.Length = sizeof b.Configuration.FHConfig;
	b.InfrastructureMode = strcmp(mode, "infra") == 0 ? 1 : 0;
	memcpy(b.SupportedRates, rates, sizeof rates);

	/* Fixed IEs: timestamp, beacon interval, capabilities (ESS or IBSS, privacy). */
	memset(ies, 0, 12);
	ies[8] = 100;
	ies[10] = (b.InfrastructureMode ? 0x01 : 0x02) | (privacy ? 0x10 : 0);
	ie_len += put_ie(ies + ie_len, 0, ssid, ssid_len);
	ie_len += put_ie(ies + ie_len, 1, rates, sizeof rates);
	ie_len += put_ie(ies + ie_len, 3, &channel, 1);
	if (privacy)
		ie_len += put_ie(ies + ie_len, 48, rsn, sizeof rsn);
	b.IELength = ie_len;

	/* The next entry starts Length bytes on, kept to a multiple of 4. */
	len = (sizeof b + ie_len + 3) & ~(size_t)3;
	if (len > room)
		return -1;
	b.Length = len;
	memset(dest, 0, len);
	memcpy(dest, &b, sizeof b);
	memcpy(dest + sizeof b, ies, ie_len);
	return len;
}

/* NDIS_802_11_BSSID_LIST_EX of the WLAN_SCAN file's access points. */
static int bssid_list(uint8_t *data, size_t room, size_t *written)
{
	const char *path = getenv("WLAN_SCAN");
	char line[512];
	uint32_t count = 0;
	size_t used = 4;
	long len;
	FILE *f;

	if (room < 4)
		return ERROR_INSUFFICIENT_BUFFER;
	if (path == NULL || path[0] == '\0')
		path = "aps.txt";
	f = fopen(path, "r");
	if (f != NULL) {
		while (fgets(line, sizeof line, f) != NULL) {
			len = put_bssid(data + used, room - used, line);
			if (len < 0) {
				fclose(f);
				return ERROR_INSUFFICIENT_BUFFER;
			}
			if (len > 0) {
				used += len;
				count++;
			}
		}
		fclose(f);
	}
	memcpy(data, &count, 4);
	*written = used;
	return 0;
}

static int current_address(uint8_t *mac)
{
	static const uint8_t fixed[6] = { 0x02, 0x00, 0x5e, 0x10, 0x00, 0x01 };
	const char *s = getenv("WLAN_MAC");
	if (s == NULL || !parse_mac(s, mac))
		memcpy(mac, fixed, 6);
	return 0;
}

static int query_oid(uint8_t *in, int in_size, uint8_t *out, int out_size, int *returned)
{
	NDISUIO_OID *q = (NDISUIO_OID *)in;
	size_t header = offsetof(NDISUIO_OID, Data), room, written;
	uint8_t *data = out + header;
	int err;

	if (in == NULL || out == NULL || in_size < (int)header || out_size < (int)header)
		return ERROR_INVALID_PARAMETER;
	if (!is_adapter(q->ptcDeviceName))
		return ERROR_FILE_NOT_FOUND;
	room = out_size - header;

	switch (q->Oid) {
	case OID_802_3_CURRENT_ADDRESS:
		written = 6;
		if (room < written)
			return ERROR_INSUFFICIENT_BUFFER;
		current_address(data);
		break;
	case OID_802_11_SSID:
		written = sizeof current_ssid;
		if (room < written)
			return ERROR_INSUFFICIENT_BUFFER;
		memcpy(data, &current_ssid, written);
		break;
	case OID_802_11_INFRASTRUCTURE_MODE:
	case OID_802_11_AUTHENTICATION_MODE:
		written = 4;
		if (room < written)
			return ERROR_INSUFFICIENT_BUFFER;
		memcpy(data, q->Oid == OID_802_11_AUTHENTICATION_MODE ? &current_auth : &current_mode, 4);
		break;
	case OID_802_11_BSSID_LIST:
		if ((err = bssid_list(data, room, &written)) != 0)
			return err;
		break;
	default:
		return ERROR_NOT_SUPPORTED;
	}
	*returned = header + written;
	return 0;
}

static int set_oid(uint8_t *in, int in_size, int *returned)
{
	NDISUIO_OID *s = (NDISUIO_OID *)in;
	size_t header = offsetof(NDISUIO_OID, Data), size;
	uint8_t *data = in + header;
	uint32_t value;

	if (in == NULL || in_size < (int)header)
		return ERROR_INVALID_PARAMETER;
	if (!is_adapter(s->ptcDeviceName))
		return ERROR_FILE_NOT_FOUND;
	size = in_size - header;

	switch (s->Oid) {
	case OID_802_11_SSID:
		if (size < sizeof current_ssid)
			return ERROR_INSUFFICIENT_BUFFER;
		memcpy(&value, data, 4);
		if (value > 32)
			return ERROR_INVALID_PARAMETER;
		memcpy(&current_ssid, data, sizeof current_ssid);
		break;
	case OID_802_11_INFRASTRUCTURE_MODE:
	case OID_802_11_AUTHENTICATION_MODE:
		if (size < 4)
			return ERROR_INSUFFICIENT_BUFFER;
		memcpy(&value, data, 4);
		if (s->Oid == OID_802_11_INFRASTRUCTURE_MODE) {
			if (value > 2)
				return ERROR_INVALID_PARAMETER;
			current_mode = value;
		} else {
			if (value > 7)
				return ERROR_INVALID_PARAMETER;
			current_auth = value;
		}
		break;
	case OID_802_11_BSSID_LIST_SCAN:
		break;
	default:
		return ERROR_NOT_SUPPORTED;
	}
	*returned = 0;
	return 0;
}

int DeviceIoControl(void *handle, uint32_t code, void *in, int in_size, void *out, int out_size,
	int *returned, void *overlapped)
{
	int err, n = 0;

	if (handle != DEVICE_HANDLE || !device_open)
		err = ERROR_INVALID_HANDLE;
	else switch (code) {
	case IOCTL_NDISUIO_QUERY_BINDING:
		err = query_binding(in, in_size, out, out_size, &n);
		break;
	case IOCTL_NDISUIO_QUERY_OID_VALUE:
		err = query_oid(in, in_size, out, out_size, &n);
		break;
	case IOCTL_NDISUIO_SET_OID_VALUE:
		err = set_oid(in, in_size, &n);
		break;
	case IOCTL_NDISUIO_SET_ETHER_TYPE:
		err = in != NULL && in_size >= 2 ? 0 : ERROR_INVALID_PARAMETER;
		break;
	default:
		err = ERROR_NOT_SUPPORTED;
	}
	if (returned != NULL)
		*returned = n;
	errno = err;
	return err == 0;
}
