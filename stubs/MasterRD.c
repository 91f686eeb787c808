/* Stand-in for the card reader's library (MasterRD.dll on Windows), built to
   libMasterRD.so. The card in the field is the MIFARE Classic dump (.mfd, 1024
   or 4096 bytes) named by MASTERRD_CARD; each rf_request reads it again, and
   each write is saved to it. Only the functions that rfid calls. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned char card[4097];
static long size;
static int authSector = -1;

static int sectorOf(int block)
{
    return block < 128 ? block / 4 : 32 + (block - 128) / 16;
}

static int trailerOf(int sector)
{
    return sector < 32 ? sector * 4 + 3 : 128 + (sector - 32) * 16 + 15;
}

int rf_init_com(int port, int baud)
{
    return 0;
}

int rf_beep(short icdev, unsigned char msec)
{
    fprintf(stderr, "beep %d ms\n", msec * 10);
    return 0;
}

int rf_request(short icdev, unsigned char mode, short *tagtype)
{
    const char *name = getenv("MASTERRD_CARD");
    FILE *f = name ? fopen(name, "rb") : NULL;
    size = 0;
    authSector = -1;
    if (f) {
        size = fread(card, 1, sizeof card, f);
        fclose(f);
    }
    if (size != 1024 && size != 4096) {
        size = 0;
        return 1;
    }
    *tagtype = card[6] | card[7] << 8;
    return 0;
}

int rf_anticoll(short icdev, unsigned char bcnt, unsigned char *snr, unsigned char *len)
{
    if (!size)
        return 1;
    memcpy(snr, card, 4);
    *len = 4;
    return 0;
}

int rf_select(short icdev, unsigned char *snr, unsigned char len, unsigned char *sak)
{
    if (!size || len != 4 || memcmp(snr, card, 4))
        return 1;
    *sak = card[5];
    return 0;
}

int rf_M1_authentication2(short icdev, unsigned char mode, unsigned char block, unsigned char *key)
{
    authSector = -1;
    if (block >= size / 16 || (mode != 0x60 && mode != 0x61))
        return 1;
    if (memcmp(key, card + trailerOf(sectorOf(block)) * 16 + (mode == 0x61 ? 10 : 0), 6))
        return 1;
    authSector = sectorOf(block);
    return 0;
}

int rf_M1_read(short icdev, unsigned char block, unsigned char *data, unsigned char *len)
{
    if (block >= size / 16 || sectorOf(block) != authSector)
        return 1;
    memcpy(data, card + block * 16, 16);
    *len = 16;
    return 0;
}

int rf_M1_write(short icdev, unsigned char block, unsigned char *data)
{
    FILE *f;
    int failed;
    if (block == 0 || block >= size / 16 || sectorOf(block) != authSector)
        return 1;
    f = fopen(getenv("MASTERRD_CARD"), "r+b");
    failed = !f || fseek(f, block * 16, SEEK_SET) || fwrite(data, 1, 16, f) != 16;
    if (f)
        fclose(f);
    if (!failed)
        memcpy(card + block * 16, data, 16);
    return failed;
}
