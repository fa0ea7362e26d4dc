/* Stand-in for the speech engine's native library sgs, not the engine: text2Speech turns text
   into WAV bytes, a 44-byte header and then 16-bit mono samples at 16 kHz, a tenth of a second
   (a plain square tone) for each byte of the UTF-8 text. */
#include <stdint.h>
#include <string.h>

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static void put16(unsigned char *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }

unsigned char text2Speech(void *voice, const char *text, unsigned char *buffer, int capacity, int *length)
{
    uint32_t samples = (uint32_t)strlen(text) * 1600, data = samples * 2;
    *length = 0;
    if (voice == 0 || samples == 0 || 44 + data > (uint32_t)capacity) return 0;
    memcpy(buffer, "RIFF", 4); put32(buffer + 4, 36 + data); memcpy(buffer + 8, "WAVEfmt ", 8);
    put32(buffer + 16, 16); put16(buffer + 20, 1); put16(buffer + 22, 1); put32(buffer + 24, 16000);
    put32(buffer + 28, 32000); put16(buffer + 32, 2); put16(buffer + 34, 16);
    memcpy(buffer + 36, "data", 4); put32(buffer + 40, data);
    for (uint32_t i = 0; i < samples; i++) put16(buffer + 44 + i * 2, (uint16_t)((i / 20) % 2 ? 3000 : -3000));
    *length = 44 + data;
    return 1;
}
