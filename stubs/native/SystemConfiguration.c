/* Stand-in for macOS SystemConfiguration.framework (see README): SCDynamicStoreCopyProxies
 * hands back the proxy settings as a property list text (see README), read from
 * the plist file that UTILITIES_MACOS_PROXY_SETTINGS names; unset or missing, an empty dict. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

char *SCDynamicStoreCopyProxies(const char *store)
{
	const char *path = getenv("UTILITIES_MACOS_PROXY_SETTINGS");
	FILE *file = (path && *path) ? fopen(path, "rb") : NULL;
	char *text;
	long size;

	(void)store;
	if (!file)
		return strdup("<dict/>");
	fseek(file, 0, SEEK_END);
	size = ftell(file);
	rewind(file);
	text = malloc(size + 1);
	size = (long)fread(text, 1, size, file);
	text[size] = '\0';
	fclose(file);
	return text;
}
