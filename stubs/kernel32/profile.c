/*
 * Stand-in for GetPrivateProfileStringW of the Windows kernel32 library, which reads INI files
 * (aircraft.cfg, add-ons.cfg), for Mono on Linux. Strings are UTF-16 as with CharSet.Unicode.
 * A null section gives the section names and a null key the key names of a section, each ended
 * by a null with one more null after the last; otherwise the key's value (trimmed, surrounding
 * quotes dropped) or the default. Sections and keys match without regard to case, and a
 * backslash in the file name is a separator as on Windows. The file is UTF-16 after a byte-order
 * mark, else UTF-8, with any byte that is not UTF-8 taken as one character. On return errno holds
 * the Win32 last error: 0 on success, ERROR_FILE_NOT_FOUND for a missing file or key (the default
 * is given), ERROR_MORE_DATA when the buffer cut the result.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234

typedef uint16_t wchar16;

typedef struct
{
    wchar16 *text;
    size_t length;
    size_t capacity;
} wide_text;

static void append(wide_text *target, const wchar16 *text, size_t length)
{
    if (target->length + length + 1 > target->capacity)
    {
        target->capacity = (target->length + length + 1) * 2;
        target->text = realloc(target->text, target->capacity * sizeof(wchar16));
    }

    memcpy(target->text + target->length, text, length * sizeof(wchar16));
    target->length += length;
}

static void append_char(wide_text *target, uint32_t c)
{
    wchar16 units[2];
    if (c >= 0x10000)
    {
        units[0] = (wchar16)(0xD800 + ((c - 0x10000) >> 10));
        units[1] = (wchar16)(0xDC00 + ((c - 0x10000) & 0x3FF));
        append(target, units, 2);
    }
    else
    {
        units[0] = (wchar16)c;
        append(target, units, 1);
    }
}

/* The UTF-8 file name of a UTF-16 path, backslashes made slashes. */
static char *file_name_of(const wchar16 *path)
{
    size_t length = 0;
    while (path[length])
    {
        length++;
    }

    char *result = malloc(length * 3 + 1);
    char *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        }

        if (c == '\\')
        {
            *out++ = '/';
        }
        else if (c < 0x80)
        {
            *out++ = (char)c;
        }
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (c >> 18));
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }

    *out = 0;
    return result;
}

/* The UTF-8 sequence at bytes[0..length) as one character; 0 when it is not one. */
static int utf8_sequence(const unsigned char *bytes, size_t length, uint32_t *c)
{
    int count = bytes[0] >= 0xF0 && bytes[0] < 0xF5 ? 4 : bytes[0] >= 0xE0 ? 3 : bytes[0] >= 0xC2 && bytes[0] < 0xE0 ? 2 : 0;
    if (count == 0 || (size_t)count > length)
    {
        return 0;
    }

    *c = bytes[0] & (0x7F >> count);
    for (int i = 1; i < count; i++)
    {
        if ((bytes[i] & 0xC0) != 0x80)
        {
            return 0;
        }

        *c = (*c << 6) | (bytes[i] & 0x3F);
    }

    return count;
}

/* Reads the whole file as UTF-16; 0 when it cannot be opened. */
static int read_file(const wchar16 *path, wide_text *content)
{
    char *name = file_name_of(path);
    FILE *file = fopen(name, "rb");
    free(name);
    if (file == NULL)
    {
        return 0;
    }

    size_t size = 0, capacity = 4096;
    unsigned char *bytes = malloc(capacity);
    size_t read;
    while ((read = fread(bytes + size, 1, capacity - size, file)) > 0)
    {
        size += read;
        if (size == capacity)
        {
            capacity *= 2;
            bytes = realloc(bytes, capacity);
        }
    }

    fclose(file);
    if (size >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
    {
        for (size_t i = 2; i + 1 < size; i += 2)
        {
            wchar16 unit = (wchar16)(bytes[i] | (bytes[i + 1] << 8));
            append(content, &unit, 1);
        }
    }
    else
    {
        size_t i = size >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ? 3 : 0;
        while (i < size)
        {
            uint32_t c;
            int count = bytes[i] < 0x80 ? 0 : utf8_sequence(bytes + i, size - i, &c);
            append_char(content, count > 0 ? c : bytes[i]);
            i += count > 0 ? (size_t)count : 1;
        }
    }

    free(bytes);
    return 1;
}

static int is_blank(wchar16 c)
{
    return c == ' ' || c == '\t' || c == '\r';
}

static void trim(const wchar16 **start, const wchar16 **end)
{
    while (*start < *end && is_blank(**start))
    {
        (*start)++;
    }

    while (*end > *start && is_blank((*end)[-1]))
    {
        (*end)--;
    }
}

static wchar16 upper(wchar16 c)
{
    return c >= 'a' && c <= 'z' ? (wchar16)(c - 'a' + 'A') : c;
}

/* Whether text[0..length) is the null-ended name, ignoring case. */
static int same_name(const wchar16 *text, size_t length, const wchar16 *name)
{
    size_t i = 0;
    for (; i < length && name[i]; i++)
    {
        if (upper(text[i]) != upper(name[i]))
        {
            return 0;
        }
    }

    return i == length && name[i] == 0;
}

/* Copies a list of null-ended names; a cut list still ends with two nulls. */
static int32_t return_list(const wide_text *list, wchar16 *buffer, int32_t size)
{
    if (size < 2)
    {
        if (size == 1)
        {
            buffer[0] = 0;
        }

        errno = list->length > 0 ? ERROR_MORE_DATA : 0;
        return 0;
    }

    if (list->length + 1 <= (size_t)size)
    {
        memcpy(buffer, list->text, list->length * sizeof(wchar16));
        buffer[list->length] = 0;
        errno = 0;
        return (int32_t)list->length;
    }

    memcpy(buffer, list->text, (size - 2) * sizeof(wchar16));
    buffer[size - 2] = 0;
    buffer[size - 1] = 0;
    errno = ERROR_MORE_DATA;
    return size - 2;
}

/* Copies one value; a cut value is null-ended within the buffer. */
static int32_t return_value(const wchar16 *value, size_t length, wchar16 *buffer, int32_t size, int error)
{
    if (size < 1)
    {
        errno = ERROR_MORE_DATA;
        return 0;
    }

    if (length >= (size_t)size)
    {
        length = size - 1;
        error = ERROR_MORE_DATA;
    }

    memcpy(buffer, value, length * sizeof(wchar16));
    buffer[length] = 0;
    errno = error;
    return (int32_t)length;
}

int32_t GetPrivateProfileStringW(const wchar16 *appName, const wchar16 *keyName, const wchar16 *defaultValue,
                                 wchar16 *returnedString, int32_t size, const wchar16 *fileName)
{
    wide_text content = { NULL, 0, 0 };
    wide_text list = { NULL, 0, 0 };
    const wchar16 *value = NULL, *valueEnd = NULL;
    int fileFound = read_file(fileName, &content);
    int inSection = 0;
    const wchar16 *line = content.text;
    const wchar16 *end = content.text + content.length;
    const wchar16 nul = 0;

    while (line != NULL && line < end && value == NULL)
    {
        const wchar16 *lineEnd = line;
        while (lineEnd < end && *lineEnd != '\n')
        {
            lineEnd++;
        }

        const wchar16 *next = lineEnd + 1;
        trim(&line, &lineEnd);
        if (line < lineEnd && *line == '[')
        {
            const wchar16 *nameEnd = line + 1;
            while (nameEnd < lineEnd && *nameEnd != ']')
            {
                nameEnd++;
            }

            const wchar16 *name = line + 1;
            trim(&name, &nameEnd);
            if (appName == NULL && name < nameEnd)
            {
                append(&list, name, nameEnd - name);
                append(&list, &nul, 1);
            }

            inSection = appName != NULL && same_name(name, nameEnd - name, appName);
        }
        else if (inSection && line < lineEnd && *line != ';')
        {
            const wchar16 *equals = line;
            while (equals < lineEnd && *equals != '=')
            {
                equals++;
            }

            const wchar16 *keyEnd = equals;
            trim(&line, &keyEnd);
            if (equals < lineEnd && line < keyEnd)
            {
                if (keyName == NULL)
                {
                    append(&list, line, keyEnd - line);
                    append(&list, &nul, 1);
                }
                else if (same_name(line, keyEnd - line, keyName))
                {
                    value = equals + 1;
                    valueEnd = lineEnd;
                    trim(&value, &valueEnd);
                    if (valueEnd - value >= 2 && (*value == '"' || *value == '\'') && valueEnd[-1] == *value)
                    {
                        value++;
                        valueEnd--;
                    }
                }
            }
        }

        line = next;
    }

    int32_t result;
    if (appName == NULL || keyName == NULL)
    {
        result = return_list(&list, returnedString, size);
        if (!fileFound)
        {
            errno = ERROR_FILE_NOT_FOUND;
        }
    }
    else if (value != NULL)
    {
        result = return_value(value, valueEnd - value, returnedString, size, 0);
    }
    else
    {
        const wchar16 *fallback = defaultValue != NULL ? defaultValue : &nul;
        const wchar16 *fallbackEnd = fallback;
        while (*fallbackEnd)
        {
            fallbackEnd++;
        }

        while (fallbackEnd > fallback && fallbackEnd[-1] == ' ')
        {
            fallbackEnd--;
        }

        result = return_value(fallback, fallbackEnd - fallback, returnedString, size, ERROR_FILE_NOT_FOUND);
    }

    int error = errno;
    free(content.text);
    free(list.text);
    errno = error;
    return result;
}
