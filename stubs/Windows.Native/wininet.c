/* Stand-in for the wininet.dll calls of 007 CookieHelper and CredentialsExtensions (Windows only).
   Mapped for Mono by the <dllmap> in Frontend.Services.dll.config.
   Internet Explorer's cookie store is a file of this user, $HOME/.wininet-cookies, one cookie a
   line: "<url>\t<name>\t<Set-Cookie text>". Setting a cookie replaces the url's cookie of that
   name; ending the browser session drops the cookies that carry no expiry date. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define LINE_MAX_LENGTH 4096

static void narrow(const uint16_t *text, char *out, size_t size)
{
    size_t i = 0;
    for (; text != NULL && text[i] != 0 && i + 1 < size; i++)
        out[i] = (char)text[i];
    out[i] = 0;
}

static void store_path(char *path, size_t size)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.wininet-cookies", home != NULL ? home : ".");
}

/* Copies every line of the store that keep() accepts into a new store, then appends extra. */
static int rewrite(int (*keep)(const char *line, const void *arg), const void *arg, const char *extra)
{
    char path[1024], temporary[1040], line[LINE_MAX_LENGTH];
    FILE *in, *out;
    store_path(path, sizeof path);
    snprintf(temporary, sizeof temporary, "%s.new", path);
    if ((out = fopen(temporary, "w")) == NULL)
        return 0;
    if ((in = fopen(path, "r")) != NULL)
    {
        while (fgets(line, sizeof line, in) != NULL)
            if (keep(line, arg))
                fputs(line, out);
        fclose(in);
    }
    if (extra != NULL)
        fprintf(out, "%s\n", extra);
    fclose(out);
    return rename(temporary, path) == 0;
}

static int other_cookie(const char *line, const void *prefix)
{
    return strncmp(line, (const char *)prefix, strlen((const char *)prefix)) != 0;
}

static int persistent_cookie(const char *line, const void *unused)
{
    return strstr(line, "expires=") != NULL;
}

int InternetSetCookieExW(const uint16_t *url, const uint16_t *name, const uint16_t *data, uint32_t flags, void *reserved)
{
    char u[1024], text[LINE_MAX_LENGTH - 1100], cookie_name[64], prefix[1100], entry[LINE_MAX_LENGTH];
    size_t length;
    narrow(url, u, sizeof u);
    narrow(data, text, sizeof text);
    length = strcspn(text, "=");
    if (length == 0 || text[length] != '=' || length >= sizeof cookie_name)
    {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    memcpy(cookie_name, text, length);
    cookie_name[length] = 0;
    snprintf(prefix, sizeof prefix, "%s\t%s\t", u, cookie_name);
    snprintf(entry, sizeof entry, "%s%s", prefix, text);
    return rewrite(other_cookie, prefix, entry) ? 1 /* COOKIE_STATE_ACCEPT */ : 0;
}

int InternetGetCookieExW(const uint16_t *url, const uint16_t *name, uint16_t *data, uint32_t *size, uint32_t flags, void *reserved)
{
    char u[1024], path[1024], line[LINE_MAX_LENGTH], cookies[LINE_MAX_LENGTH] = "";
    size_t url_length, i, needed;
    FILE *in;
    narrow(url, u, sizeof u);
    url_length = strlen(u);
    store_path(path, sizeof path);
    if ((in = fopen(path, "r")) != NULL)
    {
        while (fgets(line, sizeof line, in) != NULL)
        {
            char *pair, *end;
            if (strncmp(line, u, url_length) != 0 || line[url_length] != '\t')
                continue;
            pair = strchr(line + url_length + 1, '\t') + 1;
            end = pair + strcspn(pair, ";\n");
            if (cookies[0] != 0)
                strncat(cookies, "; ", sizeof cookies - strlen(cookies) - 1);
            strncat(cookies, pair, (size_t)(end - pair) < sizeof cookies - strlen(cookies) - 1 ? (size_t)(end - pair) : sizeof cookies - strlen(cookies) - 1);
        }
        fclose(in);
    }
    if (cookies[0] == 0)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    needed = strlen(cookies) + 1;
    if (data == NULL || *size < needed)
    {
        *size = (uint32_t)needed;
        if (data == NULL)
            return 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    for (i = 0; i < needed; i++)
        data[i] = (uint16_t)(unsigned char)cookies[i];
    *size = (uint32_t)needed;
    return 1;
}

int InternetSetOptionW(void *internet, uint32_t option, void *buffer, uint32_t length)
{
    if (option != 42) /* INTERNET_OPTION_END_BROWSER_SESSION */
        return 1;
    return rewrite(persistent_cookie, NULL, NULL);
}
