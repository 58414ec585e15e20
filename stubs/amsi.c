/* Stand-in for Windows' amsi.dll on machines that lack it (built as amsi.dll.so).
   It holds only the functions that src/Program.cs calls; its scanner flags the AMSI test
   sample string and nothing else. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define AMSI_RESULT_NOT_DETECTED 1
#define AMSI_RESULT_DETECTED 32768
#define E_OUTOFMEMORY ((int)0x8007000E)

static const char sample[] = "AMSI Test Sample: 7e72c3ce-861b-4339-8740-0ac1484c1386";

/* Whether the UTF-16LE text in buffer holds the sample, at any character position. */
static int contains_sample(const unsigned char *buffer, unsigned int length)
{
    size_t count = strlen(sample);
    for (size_t start = 0; start + 2 * count <= length; start += 2) {
        size_t k = 0;
        while (k < count && buffer[start + 2 * k] == (unsigned char)sample[k] && buffer[start + 2 * k + 1] == 0)
            k++;
        if (k == count)
            return 1;
    }
    return 0;
}

int AmsiInitialize(const uint16_t *appName, void **amsiContext)
{
    (void)appName;
    *amsiContext = malloc(1);
    return *amsiContext ? 0 : E_OUTOFMEMORY;
}

int AmsiUninitialize(void *amsiContext)
{
    free(amsiContext);
    return 0;
}

int AmsiOpenSession(void *amsiContext, void **session)
{
    (void)amsiContext;
    *session = malloc(1);
    return *session ? 0 : E_OUTOFMEMORY;
}

int AmsiCloseSession(void *amsiContext, void *session)
{
    (void)amsiContext;
    free(session);
    return 0;
}

int AmsiScanBuffer(void *amsiContext, const unsigned char *buffer, unsigned int length,
                   const uint16_t *contentName, void *session, int *result)
{
    (void)amsiContext;
    (void)contentName;
    (void)session;
    *result = contains_sample(buffer, length) ? AMSI_RESULT_DETECTED : AMSI_RESULT_NOT_DETECTED;
    return 0;
}
