/* Stand-in for winscard.dll (PC/SC), the NFC card reader and the card, which are devices: one
 * reader holding a MIFARE Classic 1K card whose 64 blocks of 16 bytes are the 1024 bytes of the
 * file named by NFC_CARD_FILE (no file: no card in the reader). It exports the SCard functions
 * 002_ECRData/src/NfcCard.cs imports, with the types and struct layouts that file declares as
 * .NET marshals them on 64-bit Linux, and answers the reader commands NfcCard sends: load key
 * (FF 82), authenticate with key A (FF 86), read (FF B0) and update (FF D6) a block.
 * tests/ECRTests builds it beside the tests as winscard.dll.so, the name .NET finds for "winscard.dll":
 *   gcc -shared -fPIC -O2 -o winscard.dll.so winscard.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER ((int32_t)0x80100009)
#define SCARD_E_NO_SMARTCARD ((int32_t)0x8010000C)
#define SCARD_W_REMOVED_CARD ((int32_t)0x80100069)
#define SCARD_STATE_CHANGED 0x02
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define SCARD_PROTOCOL_T1 2

static const char READER[] = "Stand-in NFC Reader 0";
/* PC/SC part 3 ATR of a contactless storage card, card name 00 01: MIFARE Classic 1K. */
static const uint8_t ATR[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
                               0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };

typedef struct { int32_t dwProtocol, cbPciLength; } SCARD_IO_REQUEST;
typedef struct {
    const char *szReader;
    void *pvUserData;
    int32_t dwCurrentState, dwEventState, cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATE;
_Static_assert(sizeof(SCARD_READERSTATE) == 64, "layout of NfcCard's SCARD_READERSTATE");

/* A connection: the reader's two key slots and the sector the last authentication opened. */
typedef struct { uint8_t key[2][6]; int loaded[2]; int sector; } Card;

static FILE *open_card(const char *mode)
{
    const char *path = getenv("NFC_CARD_FILE");
    return path ? fopen(path, mode) : NULL;
}

/* Reads (write == 0) or writes one block of the card file; 0 when the card is gone. */
static int card_block(int block, uint8_t *data, int write)
{
    FILE *f = open_card(write ? "r+b" : "rb");
    int ok = 0;
    if (f) {
        ok = fseek(f, block * 16L, SEEK_SET) == 0 &&
             (write ? fwrite(data, 16, 1, f) : fread(data, 16, 1, f)) == 1;
        ok = fclose(f) == 0 && ok;
    }
    return ok;
}

static int card_present(void)
{
    FILE *f = open_card("rb");
    if (f)
        fclose(f);
    return f != NULL;
}

int32_t SCardEstablishContext(uint32_t scope, void *r1, void *r2, void **phContext)
{
    *phContext = (void *)1;
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(void *hContext)
{
    return SCARD_S_SUCCESS;
}

/* Multi-string: one reader name, then an empty string. */
int32_t SCardListReadersA(void *hContext, void *groups, char *readers, int32_t *pcchReaders)
{
    int32_t n = sizeof READER + 1;
    if (readers) {
        if (*pcchReaders < n)
            return SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(readers, READER, sizeof READER);
        readers[n - 1] = 0;
    }
    *pcchReaders = n;
    return SCARD_S_SUCCESS;
}

/* Returns at once with the reader's state (NfcCard always passes an unaware current state). */
int32_t SCardGetStatusChangeA(void *hContext, int32_t timeout, SCARD_READERSTATE *rs, int32_t count)
{
    for (int i = 0; i < count; i++) {
        if (!rs[i].szReader || strcmp(rs[i].szReader, READER) != 0)
            return SCARD_E_UNKNOWN_READER;
        int state = card_present() ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
        rs[i].dwEventState = state | (state != (rs[i].dwCurrentState & ~SCARD_STATE_CHANGED) ? SCARD_STATE_CHANGED : 0);
        rs[i].cbAtr = state == SCARD_STATE_PRESENT ? (int32_t)sizeof ATR : 0;
        memcpy(rs[i].rgbAtr, ATR, rs[i].cbAtr);
    }
    return SCARD_S_SUCCESS;
}

int32_t SCardConnect(void *hContext, const char *reader, int32_t shareMode, int32_t prefProtocols,
                     void **phCard, int32_t *activeProtocol)
{
    if (!reader || strcmp(reader, READER) != 0)
        return SCARD_E_UNKNOWN_READER;
    if (!card_present())
        return SCARD_E_NO_SMARTCARD;
    Card *c = calloc(1, sizeof *c);
    c->sector = -1;
    *phCard = c;
    *activeProtocol = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(void *hCard, int32_t disposition)
{
    if (!hCard)
        return SCARD_E_INVALID_HANDLE;
    free(hCard);
    return SCARD_S_SUCCESS;
}

int32_t SCardTransmit(void *hCard, SCARD_IO_REQUEST *sendPci, const uint8_t *send, int32_t sendLength,
                      SCARD_IO_REQUEST *recvPci, uint8_t *recv, int32_t *recvLength)
{
    Card *c = hCard;
    uint8_t buf[16];
    int n = 0, ok = 0;
    if (!c)
        return SCARD_E_INVALID_HANDLE;
    if (!card_present())
        return SCARD_W_REMOVED_CARD;
    int ins = sendLength >= 5 && send[0] == 0xFF && send[2] == 0 ? send[1] : -1;
    if (ins == 0x82 && sendLength == 11 && send[3] < 2 && send[4] == 6) {
        /* load key: FF 82 00 slot 06 key */
        memcpy(c->key[send[3]], send + 5, 6);
        c->loaded[send[3]] = ok = 1;
    } else if (ins == 0x86 && sendLength == 10 && send[4] == 5 && send[5] == 1) {
        /* authenticate: FF 86 00 00 05 01 00 block 60 slot, against key A in the sector trailer */
        int block = send[7], slot = send[9];
        c->sector = -1;
        if (block < 64 && send[8] == 0x60 && slot < 2 && c->loaded[slot] &&
            card_block(block / 4 * 4 + 3, buf, 0) && memcmp(buf, c->key[slot], 6) == 0) {
            c->sector = block / 4;
            ok = 1;
        }
    } else if (ins == 0xB0 && sendLength == 5 && send[4] == 16) {
        /* read: FF B0 00 block 10, in the authenticated sector */
        ok = send[3] < 64 && send[3] / 4 == c->sector && card_block(send[3], buf, 0);
        n = ok ? 16 : 0;
    } else if (ins == 0xD6 && sendLength == 21 && send[4] == 16) {
        /* update: FF D6 00 block 10 data, in the authenticated sector */
        memcpy(buf, send + 5, 16);
        ok = send[3] < 64 && send[3] / 4 == c->sector && card_block(send[3], buf, 1);
    }
    if (*recvLength < n + 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(recv, buf, n);
    recv[n] = ok ? 0x90 : 0x63;
    recv[n + 1] = 0;
    *recvLength = n + 2;
    return SCARD_S_SUCCESS;
}
