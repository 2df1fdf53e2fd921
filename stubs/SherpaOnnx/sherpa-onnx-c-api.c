/* Stand-in for sherpa-onnx's native library sherpa-onnx-c-api, for the Inference helper on Linux.
 * No Parakeet model can be had here, so this is no neural recognizer: it refuses a model whose
 * files cannot be opened (a null recognizer), reads the token table, and decodes a stream into
 * tokens computed from its samples, one token per 80 ms of voiced audio (frame energy and
 * zero crossings pick the token). Silence gives empty text. Built with gcc by
 * stubs/SherpaOnnx/SherpaOnnx.csproj as libsherpa-onnx-c-api.so. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char **tokens; int count; } Recognizer;
typedef struct { float *samples; int length; int rate; char *hotwords; char *text; } Stream;

static int readable(const char *path)
{
    FILE *file = path && *path ? fopen(path, "rb") : NULL;
    if (!file) return 0;
    fclose(file);
    return 1;
}

/* Paths resolve against the working directory, as the caller sets it to the model folder. */
void *SherpaOnnxCreateOfflineRecognizer(const char *encoder, const char *decoder, const char *joiner,
                                        const char *tokens, const char *decodingMethod, const char *bpeVocab)
{
    if (!readable(encoder) || !readable(decoder) || !readable(joiner)) return NULL;
    /* Hotword beam search needs the BPE vocabulary. */
    if (decodingMethod && strcmp(decodingMethod, "modified_beam_search") == 0 && !readable(bpeVocab)) return NULL;
    FILE *file = tokens && *tokens ? fopen(tokens, "r") : NULL;
    if (!file) return NULL;
    Recognizer *recognizer = calloc(1, sizeof *recognizer);
    char line[1024];
    while (fgets(line, sizeof line, file))
    {
        char *split = strpbrk(line, " \t");
        if (!split || split == line) continue;
        *split = 0;
        /* Special tokens such as <blk> and <unk> are never emitted. */
        if (line[0] == '<' && line[strlen(line) - 1] == '>') continue;
        recognizer->tokens = realloc(recognizer->tokens, (recognizer->count + 1) * sizeof(char *));
        recognizer->tokens[recognizer->count++] = strdup(line);
    }
    fclose(file);
    if (recognizer->count == 0) { free(recognizer); return NULL; }
    return recognizer;
}

void SherpaOnnxDestroyOfflineRecognizer(void *handle)
{
    Recognizer *recognizer = handle;
    if (!recognizer) return;
    for (int i = 0; i < recognizer->count; i++) free(recognizer->tokens[i]);
    free(recognizer->tokens);
    free(recognizer);
}

void *SherpaOnnxCreateOfflineStreamWithHotwords(void *recognizer, const char *hotwords)
{
    if (!recognizer) return NULL;
    Stream *stream = calloc(1, sizeof *stream);
    stream->hotwords = strdup(hotwords ? hotwords : "");
    return stream;
}

void *SherpaOnnxCreateOfflineStream(void *recognizer) { return SherpaOnnxCreateOfflineStreamWithHotwords(recognizer, ""); }

void SherpaOnnxDestroyOfflineStream(void *handle)
{
    Stream *stream = handle;
    if (!stream) return;
    free(stream->samples);
    free(stream->hotwords);
    free(stream->text);
    free(stream);
}

void SherpaOnnxAcceptWaveformOffline(void *handle, int rate, const float *samples, int length)
{
    Stream *stream = handle;
    stream->samples = realloc(stream->samples, (size_t)(stream->length + length) * sizeof(float));
    memcpy(stream->samples + stream->length, samples, (size_t)length * sizeof(float));
    stream->length += length;
    stream->rate = rate;
}

static void append(char **text, size_t *used, const char *piece)
{
    size_t length = strlen(piece);
    *text = realloc(*text, *used + length + 1);
    memcpy(*text + *used, piece, length + 1);
    *used += length;
}

void SherpaOnnxDecodeOfflineStream(void *handle, void *streamHandle)
{
    Recognizer *recognizer = handle;
    Stream *stream = streamHandle;
    int frame = stream->rate > 0 ? stream->rate / 50 : 320, voiced = 0;
    unsigned energies = 0, crossings = 0;
    size_t used = 0;
    char *text = calloc(1, 1);
    for (int start = 0; start + frame <= stream->length; start += frame)
    {
        const float *x = stream->samples + start;
        double power = 0;
        int zero = 0;
        for (int i = 0; i < frame; i++)
        {
            power += (double)x[i] * x[i];
            if (i && (x[i] >= 0) != (x[i - 1] >= 0)) zero++;
        }
        double rms = sqrt(power / frame);
        /* Frames under -40 dBFS count as silence and break a run. */
        if (rms < 0.01) { voiced = 0; energies = crossings = 0; continue; }
        energies += (unsigned)(20 * log10(rms) + 60);
        crossings += (unsigned)zero;
        if (++voiced % 4 != 0) continue;
        const char *token = recognizer->tokens[(energies * 131u + crossings / 8 * 17u) % (unsigned)recognizer->count];
        energies = crossings = 0;
        /* A leading U+2581 marks the start of a word. */
        if (strncmp(token, "\xE2\x96\x81", 3) == 0) { append(&text, &used, " "); token += 3; }
        append(&text, &used, token);
    }
    free(stream->text);
    stream->text = text;
}

const char *SherpaOnnxOfflineStreamResultText(void *handle)
{
    Stream *stream = handle;
    return stream && stream->text ? stream->text : "";
}
