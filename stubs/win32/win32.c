/*
 * Stand-in for the few Windows API functions that IxneRix calls through DllImport on Linux:
 * kernel32 GetPrivateProfileString / WritePrivateProfileString (a real INI file reader and writer)
 * and GetConsoleWindow, user32 ShowWindow (no console window to hide here).
 * The ExperimentUpdater build compiles this file into libkernel32.so, kernel32.dll.so and user32.dll.so.
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* Trims white space at both ends in place; returns the start. */
static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* "[name]" -> name, else NULL. */
static char *section_name(char *line)
{
    char *s = trim(line), *close;
    if (*s != '[' || (close = strchr(s, ']')) == NULL)
        return NULL;
    *close = '\0';
    return trim(s + 1);
}

/* "key=value" -> key and value trimmed, else 0. */
static int key_value(char *line, char **key, char **value)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
        return 0;
    *eq = '\0';
    *key = trim(line);
    *value = trim(eq + 1);
    return 1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char line[4096], *k, *v, *name;
    const char *found = def ? def : "";
    int in_section = 0, len;
    FILE *f = fopen(file, "r");
    if (f != NULL)
    {
        while (fgets(line, sizeof line, f) != NULL)
        {
            if ((name = section_name(line)) != NULL)
                in_section = strcasecmp(name, section) == 0;
            else if (in_section && key_value(line, &k, &v) && strcasecmp(k, key) == 0)
            {
                found = v;
                break;
            }
        }
        fclose(f);
    }
    if (size <= 0)
        return 0;
    len = (int)strlen(found);
    if (len > size - 1)
        len = size - 1;
    memmove(ret, found, len);
    ret[len] = '\0';
    return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char line[4096], copy[4096], tmp[4096], *k, *v, *name;
    int in_section = 0, section_seen = 0, written = 0;
    FILE *in = fopen(file, "r"), *out;
    snprintf(tmp, sizeof tmp, "%s.tmp", file);
    if ((out = fopen(tmp, "w")) == NULL)
        return 0;
    while (in != NULL && fgets(line, sizeof line, in) != NULL)
    {
        strcpy(copy, line);
        if ((name = section_name(copy)) != NULL)
        {
            if (in_section && !written)
                written = fprintf(out, "%s=%s\n", key, value) > 0;
            in_section = strcasecmp(name, section) == 0;
            section_seen |= in_section;
        }
        else if (in_section && !written && key_value(copy, &k, &v) && strcasecmp(k, key) == 0)
        {
            written = fprintf(out, "%s=%s\n", key, value) > 0;
            continue;
        }
        fputs(line, out);
    }
    if (!written)
    {
        if (!section_seen)
            fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, value);
    }
    if (in != NULL)
        fclose(in);
    fclose(out);
    return rename(tmp, file) == 0;
}

void *GetConsoleWindow(void)
{
    return NULL;
}

int ShowWindow(void *window, int command)
{
    return 0;
}
