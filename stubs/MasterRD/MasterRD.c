/* Stand-in for the EM card encoder and its driver library MasterRD: the four functions
   that EMCardNative declares. 0 means success; no call but rf_init_com works while the port is closed.
   The card under the encoder keeps the 5 bytes last encoded as its ID. */
#include <string.h>

static int portOpen = 0;
static unsigned char cardId[5];

int rf_init_com(int port, int baud)
{
    if (port < 1)
        return 1;
    portOpen = 1;
    return 0;
}

int rf_ClosePort(void)
{
    if (!portOpen)
        return 1;
    portOpen = 0;
    return 0;
}

int Encode_Em4200(int mode, unsigned char *data)
{
    if (!portOpen)
        return 1;
    memcpy(cardId, data, sizeof cardId);
    return 0;
}

int Read_Em4001(unsigned char *data)
{
    if (!portOpen)
        return 1;
    memcpy(data, cardId, sizeof cardId);
    return 0;
}
