/* Stand-in for the Windows wave-out device (winmm.dll), built as libwinmm.dll.so: each buffer given
   to waveOutWrite is "played" by saving it, with the format given to waveOutOpen, as a WAV file in
   the folder that WINMM_OUT names (nothing when unset). Every call returns 0, no error. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct { uint16_t formatTag, channels; uint32_t sampleRate, avgBytesPerSec; uint16_t blockAlign, bitsPerSample, extraSize; } WaveFormat;
typedef struct { const char *data; uint32_t bufferLength; } WaveHeader;
#pragma pack(pop)

static int played;

int waveOutOpen(WaveFormat **device, uint32_t deviceId, const WaveFormat *format, void *callback, void *instance, uint32_t flags)
{
    *device = malloc(sizeof(WaveFormat));
    memcpy(*device, format, sizeof(WaveFormat));
    return 0;
}

int waveOutWrite(WaveFormat *device, WaveHeader *header, uint32_t size)
{
    const char *dir = getenv("WINMM_OUT");
    if (!dir || !*dir) return 0;
    char path[4096];
    snprintf(path, sizeof path, "%s/%04d.wav", dir, ++played);
    FILE *out = fopen(path, "wb");
    if (!out) return 0;
    uint32_t length = header->bufferLength, riffSize = 36 + length, formatSize = 16;
    fwrite("RIFF", 1, 4, out); fwrite(&riffSize, 4, 1, out);
    fwrite("WAVEfmt ", 1, 8, out); fwrite(&formatSize, 4, 1, out); fwrite(device, 1, 16, out);
    fwrite("data", 1, 4, out); fwrite(&length, 4, 1, out); fwrite(header->data, 1, length, out);
    fclose(out);
    return 0;
}

int waveOutPrepareHeader(void *device, void *header, uint32_t size) { return 0; }
int waveOutUnprepareHeader(void *device, void *header, uint32_t size) { return 0; }
int waveOutReset(void *device) { return 0; }
int waveOutClose(void *device) { free(device); return 0; }
