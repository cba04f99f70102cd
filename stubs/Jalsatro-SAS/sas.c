/*
 * Stand-in for the native SAS library (Jalsatro-SAS.dll), which is not available here, built on
 * libFLAC and OpenSSL's MD5. Only the entry points 001 LibSasInterop imports:
 *   SASEncoder_encode_file  WAV or AIFF to FLAC, plus an information file (JSON)
 *   SASDecoder_decode_file  FLAC to WAV or AIFF
 *   SASIdHash               "a-" + MD5 of the audio samples of a WAV or AIFF, as FLAC computes
 *                           it (interleaved, signed, little-endian), so an original and its
 *                           decoded copy share it; "f-" + MD5 of the file for anything else;
 *                           NULL for a file that cannot be read.
 * Output goes to a ".part" file that is renamed at the end, so a failure leaves no file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <FLAC/stream_decoder.h>
#include <FLAC/stream_encoder.h>
#include <openssl/evp.h>

typedef struct { int buffer, verify, compression; } SASEncoderOptions;

typedef struct {
    SASEncoderOptions opts;
    const char *input_name;
    int channels, bps, sample_rate, frames, buffer_size;
    void *flac_buffer;
    void *pcm16_buffer;
} SASEncoder;

enum { FORMAT_WAV = 0, FORMAT_AIFF = 1 };

typedef struct {
    unsigned channels, bps, rate;
    uint64_t frames;
    int format, big_endian;
    const unsigned char *data; /* frames * channels samples of bps/8 bytes each */
} Audio;

static unsigned char *read_file(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    unsigned char *buf = NULL;
    long len;
    if (!f) return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (len = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0 &&
        (buf = malloc(len ? len : 1)) && fread(buf, 1, len, f) == (size_t)len) {
        *size = len;
    } else {
        free(buf);
        buf = NULL;
    }
    fclose(f);
    return buf;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint32_t be32(const unsigned char *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }
static unsigned le16(const unsigned char *p) { return p[0] | p[1] << 8; }
static unsigned be16(const unsigned char *p) { return p[0] << 8 | p[1]; }

static int valid(const Audio *a)
{
    return a->data && a->channels >= 1 && a->channels <= 8 && a->rate > 0 &&
           (a->bps == 8 || a->bps == 16 || a->bps == 24 || a->bps == 32);
}

/* RIFF/WAVE with PCM or extensible PCM samples. */
static int parse_wav(const unsigned char *b, size_t n, Audio *a)
{
    size_t pos = 12;
    unsigned tag = 0;
    if (n < 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4)) return 0;
    memset(a, 0, sizeof *a);
    a->format = FORMAT_WAV;
    while (pos + 8 <= n) {
        uint32_t len = le32(b + pos + 4);
        const unsigned char *c = b + pos + 8;
        if (len > n - pos - 8) return 0;
        if (!memcmp(b + pos, "fmt ", 4) && len >= 16) {
            tag = le16(c);
            if (tag == 0xFFFE && len >= 26) tag = le16(c + 24);
            a->channels = le16(c + 2);
            a->rate = le32(c + 4);
            a->bps = le16(c + 14);
        } else if (!memcmp(b + pos, "data", 4) && a->channels && a->bps) {
            a->data = c;
            a->frames = len / (a->channels * (a->bps / 8));
        }
        pos += 8 + len + (len & 1);
    }
    return tag == 1 && valid(a);
}

static double extended_to_double(const unsigned char *p)
{
    int exponent = ((p[0] & 0x7F) << 8 | p[1]) - 16383 - 63;
    double mantissa = (double)be32(p + 2) * 4294967296.0 + be32(p + 6);
    double value = mantissa;
    for (; exponent > 0; exponent--) value *= 2;
    for (; exponent < 0; exponent++) value /= 2;
    return p[0] & 0x80 ? -value : value;
}

/* FORM/AIFF, or AIFC without compression ("NONE", or "sowt" for little-endian samples). */
static int parse_aiff(const unsigned char *b, size_t n, Audio *a)
{
    size_t pos = 12;
    int aifc;
    if (n < 12 || memcmp(b, "FORM", 4)) return 0;
    aifc = !memcmp(b + 8, "AIFC", 4);
    if (!aifc && memcmp(b + 8, "AIFF", 4)) return 0;
    memset(a, 0, sizeof *a);
    a->format = FORMAT_AIFF;
    a->big_endian = 1;
    while (pos + 8 <= n) {
        uint32_t len = be32(b + pos + 4);
        const unsigned char *c = b + pos + 8;
        if (len > n - pos - 8) return 0;
        if (!memcmp(b + pos, "COMM", 4) && len >= 18) {
            a->channels = be16(c);
            a->frames = be32(c + 2);
            a->bps = be16(c + 6);
            a->rate = (unsigned)extended_to_double(c + 8);
            if (aifc && len >= 22) {
                if (!memcmp(c + 18, "sowt", 4)) a->big_endian = 0;
                else if (memcmp(c + 18, "NONE", 4)) return 0;
            }
        } else if (!memcmp(b + pos, "SSND", 4) && len >= 8) {
            a->data = c + 8 + be32(c);
        }
        pos += 8 + len + (len & 1);
    }
    return valid(a) && a->data + a->frames * a->channels * (a->bps / 8) <= b + n;
}

static int parse_audio(const unsigned char *b, size_t n, Audio *a)
{
    return parse_wav(b, n, a) || parse_aiff(b, n, a);
}

static FLAC__int32 sample_at(const Audio *a, uint64_t index)
{
    unsigned width = a->bps / 8, i;
    const unsigned char *p = a->data + index * width;
    uint32_t value = 0;
    for (i = 0; i < width; i++)
        value |= (uint32_t)p[a->big_endian ? width - 1 - i : i] << (8 * i);
    if (width == 1 && a->format == FORMAT_WAV) return (FLAC__int32)value - 128;
    if (width < 4 && value & (1u << (a->bps - 1))) value |= ~0u << a->bps;
    return (FLAC__int32)value;
}

static void put_sample(unsigned char *p, FLAC__int32 value, unsigned bps, int big_endian, int unsigned8)
{
    unsigned width = bps / 8, i;
    uint32_t v = (uint32_t)(unsigned8 && width == 1 ? value + 128 : value);
    for (i = 0; i < width; i++)
        p[big_endian ? width - 1 - i : i] = (unsigned char)(v >> (8 * i));
}

static void hex(const unsigned char *digest, char *out)
{
    int i;
    for (i = 0; i < 16; i++) sprintf(out + 2 * i, "%02x", digest[i]);
}

/* MD5 of the samples as FLAC computes it: signed, little-endian, interleaved. */
static void audio_md5(const Audio *a, char *out)
{
    unsigned char chunk[4096], digest[16];
    uint64_t total = a->frames * a->channels, i;
    unsigned width = a->bps / 8;
    size_t used = 0;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    EVP_DigestInit_ex(ctx, EVP_md5(), NULL);
    for (i = 0; i < total; i++) {
        put_sample(chunk + used, sample_at(a, i), a->bps, 0, 0);
        used += width;
        if (used + 4 > sizeof chunk) {
            EVP_DigestUpdate(ctx, chunk, used);
            used = 0;
        }
    }
    EVP_DigestUpdate(ctx, chunk, used);
    EVP_DigestFinal_ex(ctx, digest, NULL);
    EVP_MD_CTX_free(ctx);
    hex(digest, out);
}

static char *part_name(const char *path)
{
    char *part = malloc(strlen(path) + 6);
    if (part) sprintf(part, "%s.part", path);
    return part;
}

/* Renames the finished ".part" file into place, or removes it when the work failed. */
static int finish_part(char *part, const char *path, int ok)
{
    ok = ok && rename(part, path) == 0;
    if (!ok) remove(part);
    free(part);
    return ok ? 0 : -1;
}

static int encode_flac(SASEncoder *s, const Audio *a, const char *path)
{
    FLAC__int32 block[4096];
    uint64_t total = a->frames * a->channels, done = 0;
    FLAC__StreamEncoder *encoder = FLAC__stream_encoder_new();
    int ok = encoder != NULL;
    ok = ok && FLAC__stream_encoder_set_verify(encoder, s->opts.verify != 0);
    ok = ok && FLAC__stream_encoder_set_compression_level(encoder, s->opts.compression);
    ok = ok && FLAC__stream_encoder_set_channels(encoder, a->channels);
    ok = ok && FLAC__stream_encoder_set_bits_per_sample(encoder, a->bps);
    ok = ok && FLAC__stream_encoder_set_sample_rate(encoder, a->rate);
    ok = ok && FLAC__stream_encoder_set_total_samples_estimate(encoder, a->frames);
    ok = ok && FLAC__stream_encoder_init_file(encoder, path, NULL, NULL) == FLAC__STREAM_ENCODER_INIT_STATUS_OK;
    while (ok && done < total) {
        unsigned count = 0;
        while (count + a->channels <= 4096 && done < total)
            for (unsigned c = 0; c < a->channels; c++) block[count++] = sample_at(a, done++);
        ok = FLAC__stream_encoder_process_interleaved(encoder, block, count / a->channels);
    }
    if (encoder) {
        ok = FLAC__stream_encoder_finish(encoder) && ok;
        FLAC__stream_encoder_delete(encoder);
    }
    return ok;
}

int SASEncoder_encode_file(SASEncoder *s, const char *in_file, const char *flac_file, const char *info_file)
{
    size_t size = 0;
    unsigned char *buf = read_file(in_file, &size);
    char md5[33], *flac_part, *info_part;
    Audio a;
    FILE *info;
    int ok;
    if (!buf || !parse_audio(buf, size, &a)) {
        free(buf);
        return -1;
    }
    s->channels = a.channels;
    s->bps = a.bps;
    s->sample_rate = a.rate;
    s->frames = (int)a.frames;
    audio_md5(&a, md5);

    flac_part = part_name(flac_file);
    info_part = part_name(info_file);
    ok = flac_part && info_part && encode_flac(s, &a, flac_part);
    info = ok ? fopen(info_part, "w") : NULL;
    if (info) {
        fprintf(info,
                "{\"encoder\":\"flac\",\"decoded_format\":\"%s\",\"decoded_hash\":\"%s\",\"decoded_size\":%zu,"
                "\"channels\":%u,\"bits_per_sample\":%u,\"sample_rate\":%u,\"frames\":%llu}\n",
                a.format == FORMAT_AIFF ? "aiff" : "wav", md5, size, a.channels, a.bps, a.rate,
                (unsigned long long)a.frames);
        ok = fclose(info) == 0;
    } else {
        ok = 0;
    }
    free(buf);
    ok = finish_part(info_part, info_file, ok) == 0;
    return finish_part(flac_part, flac_file, ok);
}

typedef struct {
    unsigned channels, bps, rate;
    int format;
    unsigned char *data;
    size_t size, capacity;
    int failed;
} Decoded;

static FLAC__StreamDecoderWriteStatus on_write(const FLAC__StreamDecoder *decoder, const FLAC__Frame *frame,
                                               const FLAC__int32 *const buffer[], void *client)
{
    Decoded *d = client;
    size_t need = (size_t)frame->header.blocksize * d->channels * (d->bps / 8);
    unsigned i, c;
    (void)decoder;
    if (frame->header.channels != d->channels || frame->header.bits_per_sample != d->bps) {
        d->failed = 1;
        return FLAC__STREAM_DECODER_WRITE_STATUS_ABORT;
    }
    if (d->size + need > d->capacity) {
        size_t capacity = (d->size + need) * 2;
        unsigned char *grown = realloc(d->data, capacity);
        if (!grown) {
            d->failed = 1;
            return FLAC__STREAM_DECODER_WRITE_STATUS_ABORT;
        }
        d->data = grown;
        d->capacity = capacity;
    }
    for (i = 0; i < frame->header.blocksize; i++)
        for (c = 0; c < d->channels; c++) {
            put_sample(d->data + d->size, buffer[c][i], d->bps, d->format == FORMAT_AIFF, d->format == FORMAT_WAV);
            d->size += d->bps / 8;
        }
    return FLAC__STREAM_DECODER_WRITE_STATUS_CONTINUE;
}

static void on_metadata(const FLAC__StreamDecoder *decoder, const FLAC__StreamMetadata *metadata, void *client)
{
    Decoded *d = client;
    (void)decoder;
    if (metadata->type != FLAC__METADATA_TYPE_STREAMINFO) return;
    d->channels = metadata->data.stream_info.channels;
    d->bps = metadata->data.stream_info.bits_per_sample;
    d->rate = metadata->data.stream_info.sample_rate;
    if (d->bps % 8) d->failed = 1;
}

static void on_error(const FLAC__StreamDecoder *decoder, FLAC__StreamDecoderErrorStatus status, void *client)
{
    (void)decoder;
    (void)status;
    ((Decoded *)client)->failed = 1;
}

static void write_be32(unsigned char *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static void write_le32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static int write_audio(const Decoded *d, const char *path)
{
    unsigned char h[54] = {0};
    unsigned width = d->bps / 8, header;
    uint32_t frames = (uint32_t)(d->size / (d->channels * width)), rate = d->rate;
    int exponent = 16383 + 31, ok;
    FILE *f;
    if (d->format == FORMAT_WAV) {
        memcpy(h, "RIFF", 4);
        write_le32(h + 4, 36 + d->size + (d->size & 1));
        memcpy(h + 8, "WAVEfmt ", 8);
        write_le32(h + 16, 16);
        h[20] = 1;
        h[22] = d->channels;
        write_le32(h + 24, rate);
        write_le32(h + 28, rate * d->channels * width);
        h[32] = d->channels * width;
        h[34] = d->bps;
        memcpy(h + 36, "data", 4);
        write_le32(h + 40, d->size);
        header = 44;
    } else {
        memcpy(h, "FORM", 4);
        write_be32(h + 4, 46 + d->size + (d->size & 1));
        memcpy(h + 8, "AIFFCOMM", 8);
        write_be32(h + 16, 18);
        h[21] = d->channels;
        write_be32(h + 22, frames);
        h[27] = d->bps;
        while (rate && !(rate & 0x80000000u)) {
            rate <<= 1;
            exponent--;
        }
        h[28] = exponent >> 8;
        h[29] = exponent;
        write_be32(h + 30, rate);
        memcpy(h + 38, "SSND", 4);
        write_be32(h + 42, 8 + d->size);
        header = 54;
    }
    f = fopen(path, "wb");
    if (!f) return 0;
    ok = fwrite(h, 1, header, f) == header && fwrite(d->data, 1, d->size, f) == d->size &&
         (!(d->size & 1) || fputc(0, f) == 0);
    return fclose(f) == 0 && ok;
}

int SASDecoder_decode_file(int format, const char *flac_file, const char *out_file)
{
    Decoded d = {0};
    FLAC__StreamDecoder *decoder;
    char *part;
    int ok;
    if (format != FORMAT_WAV && format != FORMAT_AIFF) return -1;
    d.format = format;
    decoder = FLAC__stream_decoder_new();
    ok = decoder != NULL && FLAC__stream_decoder_set_md5_checking(decoder, true) &&
         FLAC__stream_decoder_init_file(decoder, flac_file, on_write, on_metadata, on_error, &d) ==
             FLAC__STREAM_DECODER_INIT_STATUS_OK &&
         FLAC__stream_decoder_process_until_end_of_stream(decoder);
    if (decoder) {
        ok = FLAC__stream_decoder_finish(decoder) && ok && !d.failed && d.channels;
        FLAC__stream_decoder_delete(decoder);
    }
    part = ok ? part_name(out_file) : NULL;
    ok = part && write_audio(&d, part);
    free(d.data);
    return part ? finish_part(part, out_file, ok) : -1;
}

const char *SASIdHash(const char *path)
{
    static __thread char id[40];
    size_t size = 0;
    unsigned char *buf = read_file(path, &size);
    Audio a;
    if (!buf) return NULL;
    if (parse_audio(buf, size, &a)) {
        strcpy(id, "a-");
        audio_md5(&a, id + 2);
    } else {
        unsigned char digest[16];
        EVP_Digest(buf, size, digest, NULL, EVP_md5(), NULL);
        strcpy(id, "f-");
        hex(digest, id + 2);
    }
    free(buf);
    return id;
}
