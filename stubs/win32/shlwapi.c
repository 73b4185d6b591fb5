/*
 * STAND-IN: PathRelativePathTo of shlwapi.dll, which SimPanel's API.FilePath calls. It answers as
 * the Windows call does: a path from the folder of "from" (or "from" itself when it is a folder)
 * to "to", starting with .\ or ..\ and with backslashes. Either separator is read.
 */
#include <stdint.h>
#include <string.h>

#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define MAX_PATH 260
#define MAX_PARTS 128

static int split(char *path, char **parts)
{
	int count = 0;
	char *p = path;
	while (*p && count < MAX_PARTS)
	{
		while (*p == '/' || *p == '\\')
			*p++ = 0;
		if (!*p)
			break;
		parts[count++] = p;
		while (*p && *p != '/' && *p != '\\')
			p++;
	}
	return count;
}

int32_t PathRelativePathTo(char *path, const char *from, uint32_t attrFrom, const char *to, uint32_t attrTo)
{
	char from_copy[4096], to_copy[4096], result[4096] = "";
	char *from_parts[MAX_PARTS], *to_parts[MAX_PARTS];
	int from_count, to_count, common = 0, i;
	if (!path || !from || !to || strlen(from) >= sizeof(from_copy) || strlen(to) >= sizeof(to_copy))
		return 0;
	/* Both must start the same way: from the root, or both not. */
	if ((from[0] == '/' || from[0] == '\\') != (to[0] == '/' || to[0] == '\\'))
		return 0;
	strcpy(from_copy, from);
	strcpy(to_copy, to);
	from_count = split(from_copy, from_parts);
	to_count = split(to_copy, to_parts);
	if (!(attrFrom & FILE_ATTRIBUTE_DIRECTORY) && from_count > 0)
		from_count--;
	while (common < from_count && common < to_count && strcmp(from_parts[common], to_parts[common]) == 0)
		common++;

	if (common == from_count)
		strcat(result, ".\\");
	for (i = common; i < from_count; i++)
		strcat(result, "..\\");
	for (i = common; i < to_count; i++)
	{
		if (strlen(result) + strlen(to_parts[i]) + 2 > sizeof(result))
			return 0;
		strcat(result, to_parts[i]);
		if (i < to_count - 1)
			strcat(result, "\\");
	}
	if (strlen(result) >= MAX_PATH)
		return 0;
	strcpy(path, result);
	return 1;
}
