/* Stand-in for Windows' WinSCard.dll and Advapi32.dll (smart cards and CryptoAPI over a card
 * reader), built as libWinSCard.so and libAdvapi32.so. It exports only what
 * RALRAREX.SmartCard.API's NativeMethods calls and works over the simulated readers:
 * each sub-folder of $SMARTCARD_READERS is a reader, whose files `atr`, `card`, `csp` and
 * `certificate` hold the inserted card, its registered card type and CSP, and its signature
 * key's DER certificate. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_UNKNOWN_CARD 0x8010000D
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_STATE_CHANGED 0x2
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define AT_SIGNATURE 2
#define KP_CERTIFICATE 26
#define NTE_BAD_KEY 0x80090003
#define NTE_BAD_TYPE 0x8009000A
#define NTE_NO_KEY 0x8009000D

typedef struct
{
    const char *reader;
    void *user_data;
    uint32_t current_state, event_state, atr_length;
    unsigned char atr[36];
} reader_state;

/* The reader folder of each open crypt context; the handle is its index + 1. */
static char opened[64][256];

/* Reads a file of a reader's folder; gives its length, or -1 when it is missing. */
static long read_file(const char *reader, const char *file, char *buf, long size)
{
    char path[4096];
    const char *root = getenv("SMARTCARD_READERS");
    if (!root)
        return -1;
    snprintf(path, sizeof path, "%s/%s/%s", root, reader, file);
    FILE *f = fopen(path, "rb");
    if (!f)
        return -1;
    long n = fread(buf, 1, size, f);
    fclose(f);
    return n;
}

/* Reads a one-line text file without its trailing white space; gives 0 when it is missing. */
static int read_text(const char *reader, const char *file, char *buf, long size)
{
    long n = read_file(reader, file, buf, size - 1);
    if (n < 0)
        return 0;
    while (n > 0 && (unsigned char)buf[n - 1] <= ' ')
        n--;
    buf[n] = 0;
    return 1;
}

/* Gives the length of the inserted card's ATR, or -1 when the reader holds no card. */
static int read_atr(const char *reader, unsigned char *atr)
{
    char hex[128];
    unsigned int value;
    int n = 0;
    if (!read_text(reader, "atr", hex, sizeof hex))
        return -1;
    for (char *p = hex; n < 36 && sscanf(p, "%2x", &value) == 1; p += 2)
        atr[n++] = value;
    return n;
}

static int is_reader(const struct dirent *entry)
{
    return entry->d_name[0] != '.' && entry->d_type == DT_DIR;
}

/* Lists the reader folders in name order; the caller frees the list. */
static int list_readers(struct dirent ***list)
{
    const char *root = getenv("SMARTCARD_READERS");
    int n = root ? scandir(root, list, is_reader, alphasort) : -1;
    if (n < 0)
        *list = NULL;
    return n < 0 ? 0 : n;
}

/* The reader whose text file `file` reads `value`, and that holds a card when `inserted`. */
static int find_reader(const char *file, const char *value, int inserted, char *reader)
{
    struct dirent **list;
    char text[256];
    unsigned char atr[36];
    int n = list_readers(&list), found = 0;
    for (int i = 0; i < n; i++)
    {
        if (!found && read_text(list[i]->d_name, file, text, sizeof text) && !strcmp(text, value)
            && (!inserted || read_atr(list[i]->d_name, atr) >= 0))
        {
            strcpy(reader, list[i]->d_name);
            found = 1;
        }
        free(list[i]);
    }
    free(list);
    return found;
}

static int listed(const char *names, uint32_t length, const char *name)
{
    for (uint32_t i = 0; i < length; i += strlen(names + i) + 1)
        if (!strcmp(names + i, name))
            return 1;
    return 0;
}

/* A null buffer asks only for the length, as in Windows. */
static void give(void *buffer, uint32_t *length, const void *data, uint32_t n)
{
    if (buffer)
        memcpy(buffer, data, n);
    *length = n;
}

uint32_t SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    *context = 1;
    return 0;
}

uint32_t SCardReleaseContext(intptr_t context)
{
    return 0;
}

uint32_t SCardListReadersA(intptr_t context, const char *groups, char *readers, uint32_t *length)
{
    struct dirent **list;
    char names[8192];
    uint32_t used = 0;
    int n = list_readers(&list);
    for (int i = 0; i < n; i++)
    {
        used += snprintf(names + used, 256, "%s", list[i]->d_name) + 1;
        free(list[i]);
    }
    free(list);
    if (!n)
        return SCARD_E_NO_READERS_AVAILABLE;
    names[used++] = 0;
    give(readers, length, names, used);
    return 0;
}

uint32_t SCardGetStatusChangeW(intptr_t context, int timeout, reader_state *states, int count)
{
    for (int i = 0; i < count; i++)
    {
        int n = read_atr(states[i].reader, states[i].atr);
        states[i].atr_length = n < 0 ? 0 : n;
        states[i].event_state = SCARD_STATE_CHANGED | (n < 0 ? SCARD_STATE_EMPTY : SCARD_STATE_PRESENT);
    }
    return 0;
}

/* The card types registered for an ATR: those of the readers holding a card with that ATR. */
uint32_t SCardListCardsA(intptr_t context, const unsigned char *atr, void *interfaces, int interface_count, char *cards, uint32_t *length)
{
    struct dirent **list;
    char names[8192], name[256];
    unsigned char known[36];
    uint32_t used = 0;
    int n = list_readers(&list);
    for (int i = 0; i < n; i++)
    {
        int k = read_atr(list[i]->d_name, known);
        if (k > 0 && !memcmp(known, atr, k) && read_text(list[i]->d_name, "card", name, sizeof name)
            && !listed(names, used, name))
            used += sprintf(names + used, "%s", name) + 1;
        free(list[i]);
    }
    free(list);
    if (!used)
        return SCARD_E_UNKNOWN_CARD;
    names[used++] = 0;
    give(cards, length, names, used);
    return 0;
}

uint32_t SCardGetCardTypeProviderNameA(intptr_t context, const char *card, uint32_t provider, char *name, uint32_t *length)
{
    char reader[256], csp[256];
    if (!find_reader("card", card, 0, reader) || !read_text(reader, "csp", csp, sizeof csp))
        return SCARD_E_UNKNOWN_CARD;
    give(name, length, csp, strlen(csp) + 1);
    return 0;
}

/* A failed CryptoAPI call leaves its Windows error code in errno, which Mono saves as the last
 * Win32 error of an import declared with SetLastError.
 * A null container opens the card inserted in a reader of that CSP. */
int CryptAcquireContext(intptr_t *context, const char *container, const char *provider, uint32_t type, uint32_t flags)
{
    for (int slot = 0; slot < 64; slot++)
    {
        if (!opened[slot][0])
        {
            if (!find_reader("csp", provider, 1, opened[slot]))
                break;
            *context = slot + 1;
            return 1;
        }
    }
    errno = SCARD_E_NO_SMARTCARD;
    return 0;
}

int CryptReleaseContext(intptr_t context, int flags)
{
    opened[context - 1][0] = 0;
    return 1;
}

/* A key handle is pointer-sized, as in Windows: it points at its context's reader folder. */
int CryptGetUserKey(intptr_t context, uint32_t key_spec, uintptr_t *key)
{
    char der[1];
    if (key_spec != AT_SIGNATURE || read_file(opened[context - 1], "certificate", der, 1) < 0)
    {
        errno = NTE_NO_KEY;
        return 0;
    }
    *key = (uintptr_t)opened[context - 1];
    return 1;
}

int CryptGetKeyParam(uintptr_t key, uint32_t param, unsigned char *data, uint32_t *length, uint32_t flags)
{
    char der[16384];
    uintptr_t slot = (key - (uintptr_t)opened) / sizeof opened[0];
    if (slot >= 64 || key != (uintptr_t)opened[slot])
    {
        errno = NTE_BAD_KEY;
        return 0;
    }
    long n = param == KP_CERTIFICATE ? read_file(opened[slot], "certificate", der, sizeof der) : -1;
    if (n < 0)
    {
        errno = NTE_BAD_TYPE;
        return 0;
    }
    give(data, length, der, n);
    return 1;
}
