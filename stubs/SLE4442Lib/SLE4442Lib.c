/*
 * A stand-in for the maker's SLE4442Lib.DLL, which can't be had here: the functions that
 * Jaldelio.NSLE4442API.SLE4442 calls, emulating one SLE4442 memory card in memory for as long as
 * the process runs. 256 bytes of main memory; a protection bit for each of bytes 0 to 31, set by
 * writing the value that the byte holds; a 3-byte PIN, FF FF FF at start, with 3 tries. Writing
 * and changing the PIN need the PIN verified in that connection. 0 is success.
 */
#include <string.h>

#define ERR_NOT_OPEN 1
#define ERR_NOT_CONNECTED 2
#define ERR_PIN_NOT_VERIFIED 3
#define ERR_WRONG_PIN 4
#define ERR_CARD_LOCKED 5
#define ERR_BYTE_PROTECTED 6
#define ERR_OUT_OF_RANGE 7

/* The one card type that this stand-in emulates. */
#define CARD_TYPE_SLE4442 1

#define CHECK_CONNECTED if (!opened) return ERR_NOT_OPEN; if (!connected) return ERR_NOT_CONNECTED;
#define CHECK_RANGE(offset, len, size) if (offset < 0 || len < 0 || offset + len > size) return ERR_OUT_OF_RANGE;

static int opened, connected, verified;
static unsigned char main_memory[256];
static unsigned char protected_bytes[32];
static unsigned char pin[3] = { 0xFF, 0xFF, 0xFF };
static unsigned char tries = 3;
static int memory_set;

int OpenLib(void)
{
    if (!memory_set) memset(main_memory, 0xFF, sizeof main_memory);
    memory_set = opened = 1;
    return 0;
}

int CloseLib(void)
{
    if (!opened) return ERR_NOT_OPEN;
    opened = connected = verified = 0;
    return 0;
}

int Connect(const char *reader)
{
    if (!opened) return ERR_NOT_OPEN;
    connected = 1;
    verified = 0;
    return 0;
}

int Disconnect(void)
{
    CHECK_CONNECTED
    connected = verified = 0;
    return 0;
}

int ReadMainMemory(unsigned char *buffer, int offset, int *len)
{
    CHECK_CONNECTED
    CHECK_RANGE(offset, *len, 256)
    memcpy(buffer, main_memory + offset, *len);
    return 0;
}

int UpdateMainMemory(unsigned char *buffer, int offset, int len)
{
    CHECK_CONNECTED
    CHECK_RANGE(offset, len, 256)
    if (!verified) return ERR_PIN_NOT_VERIFIED;
    for (int i = offset; i < offset + len && i < 32; i++)
        if (protected_bytes[i]) return ERR_BYTE_PROTECTED;
    memcpy(main_memory + offset, buffer, len);
    return 0;
}

/* One byte for each address: 1 while it is writable, 0 once protected. */
int ReadProtectionMemoryBits(unsigned char *buffer, int offset, int *len)
{
    CHECK_CONNECTED
    CHECK_RANGE(offset, *len, 32)
    for (int i = 0; i < *len; i++)
        buffer[i] = !protected_bytes[offset + i];
    return 0;
}

/* A byte is protected where the value written is the one that it holds. */
int WriteProtectionMemoryBits(unsigned char *buffer, int offset, int len)
{
    CHECK_CONNECTED
    CHECK_RANGE(offset, len, 32)
    if (!verified) return ERR_PIN_NOT_VERIFIED;
    for (int i = 0; i < len; i++)
        if (buffer[i] == main_memory[offset + i]) protected_bytes[offset + i] = 1;
    return 0;
}

int VerifyPIN(unsigned char *given, int len)
{
    CHECK_CONNECTED
    if (tries == 0) return ERR_CARD_LOCKED;
    if (len != 3 || memcmp(given, pin, 3) != 0)
    {
        tries--;
        return ERR_WRONG_PIN;
    }
    tries = 3;
    verified = 1;
    return 0;
}

int ChangePIN(unsigned char *oldpin, int oldLen, unsigned char *newpin, int newLen)
{
    CHECK_CONNECTED
    if (!verified) return ERR_PIN_NOT_VERIFIED;
    int result = VerifyPIN(oldpin, oldLen);
    if (result != 0) return result;
    if (newLen != 3) return ERR_OUT_OF_RANGE;
    memcpy(pin, newpin, 3);
    return 0;
}

int GetPINRetryCounter(unsigned char *counter)
{
    CHECK_CONNECTED
    *counter = tries;
    return 0;
}

int GetCardType(unsigned char *type)
{
    CHECK_CONNECTED
    *type = CARD_TYPE_SLE4442;
    return 0;
}
