/* Stand-in for the Windows Installer API (msi.dll), which this machine lacks: only the functions
   that Setup.exe calls. Mono loads it as libmsi.so for DllImport("msi.dll"); its strings are UTF-16.
   The installed products are read from the text file named by MSI_PRODUCTS, one a line:
   {ProductCode} VersionString FeatureName:{ComponentCode} ... */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_LOCAL 3
#define INSTALLSTATE_DEFAULT 5
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_COMPONENT 1607

static char line[4096];
static char *code;
static char *version;

static char *narrow(const uint16_t *text, char *buffer)
{
    int i = 0;

    for (; text[i] && i < 255; i++)
        buffer[i] = (char) text[i];
    buffer[i] = 0;
    return buffer;
}

static void widen(const char *text, uint16_t *buffer)
{
    do
        *buffer++ = (unsigned char) *text;
    while (*text++);
}

/* Finds the line of the product (any product where NULL) that lists the feature and the component
   (any where NULL, none needed where both are NULL); sets code and version from it. */
static int find(const char *product, const char *feature, const char *component)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int found = 0;

    while (file && !found && fgets(line, sizeof line, file))
    {
        char *token;

        code = strtok(line, " \t\r\n");
        version = strtok(NULL, " \t\r\n");
        if (!version || (product && strcasecmp(code, product) != 0))
            continue;

        found = !feature && !component;
        while (!found && (token = strtok(NULL, " \t\r\n")))
        {
            char *colon = strchr(token, ':');

            if (!colon)
                continue;
            *colon = 0;
            found = (!feature || strcmp(token, feature) == 0) && (!component || strcasecmp(colon + 1, component) == 0);
        }
    }

    if (file)
        fclose(file);
    return found;
}

int MsiQueryProductState(const uint16_t *product)
{
    char buffer[256];

    return find(narrow(product, buffer), NULL, NULL) ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
}

int MsiGetProductInfoEx(const uint16_t *product, const uint16_t *userSid, int context, const uint16_t *property,
                        uint16_t *value, int *valueLength)
{
    char buffer[256];
    int length;

    if (!find(narrow(product, buffer), NULL, NULL))
        return ERROR_UNKNOWN_PRODUCT;

    length = (int) strlen(version);
    if (length >= *valueLength)
    {
        *valueLength = length;
        return ERROR_MORE_DATA;
    }

    widen(version, value);
    *valueLength = length;
    return 0;
}

int MsiGetProductCode(const uint16_t *component, uint16_t *product)
{
    char buffer[256];

    if (!find(NULL, NULL, narrow(component, buffer)))
        return ERROR_UNKNOWN_COMPONENT;

    widen(code, product);
    return 0;
}

int MsiQueryFeatureState(const uint16_t *product, const uint16_t *feature)
{
    char productBuffer[256];
    char featureBuffer[256];

    return find(narrow(product, productBuffer), narrow(feature, featureBuffer), NULL) ? INSTALLSTATE_LOCAL : INSTALLSTATE_UNKNOWN;
}
