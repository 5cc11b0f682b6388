/*
 * VmbImageTransform.c - a plain stand-in for the VmbImageTransform library, used by VmbNET's tests and
 * example through P/Invoke ([DllImport("VmbImageTransform")]). It converts a small set of pixel formats
 * and is NOT the maker's code: it was written from the C# callers (VmbTransformImports.cs,
 * VmbTransformTypes.cs, VmbTransformAdapter.cs) only.
 *
 * Sources: Mono8, Mono10/12/14/16 (unpacked little-endian uint16, LSB aligned), BayerRG8/GR8/GB8/BG8,
 *          RGB8, BGR8, RGBa8, BGRa8.
 * Targets: Mono8, Mono16, RGB8, BGR8, RGBa8, BGRa8. Every source converts to every target; the same
 * format in and out is also allowed (plain byte copy unless colour transforms apply).
 * Images are tightly packed (stride = width), as the caller sizes buffers as width*height*bpp/8.
 *
 * Formulas (v = mono sample with N used bits, masked to N bits):
 *   mono -> Mono8:  v >> (N-8);        mono -> Mono16: v << (16-N)
 *   mono -> colour: R = G = B = v >> (N-8), alpha 255
 *   Bayer, Mode2x2 (also without a debayer info): the 2x2 cell at (x&~1, y&~1), clamped at the
 *     right/bottom edge, gives R = its red sample, G = (green1 + green2) / 2 (integer division), B = its
 *     blue sample.
 *   Bayer, Mode3x3: the pixel's own colour is its sample; each other colour is the mean, rounded to
 *     nearest, of that colour's samples in the pixel's 3x3 neighbourhood (those inside the image; 0 if none).
 *   Bayer, ModeLCAA, ModeLCAAV, ModeYUV422: the maker's own algorithms, not reproduced here; they give
 *     Mode3x3's result.
 *   colour (incl. Bayer) -> mono: Y = (77*R + 150*G + 29*B + 128) >> 8; Mono16 gets Y << 8
 *   colour -> colour: channels reordered; alpha copied from an alpha source, else 255.
 *   Then, in this order whatever the order of the transform infos:
 *     colour correction (colour output only): (R',G',B') = M x (R,G,B), M row-major, rounded to nearest,
 *                        clamped to 0..255
 *     gamma (every output): c' = round(max * pow(c/max, 1/gamma)), gamma > 0, max = 255 for 8-bit
 *                        channels and 65535 for Mono16
 *   Transform types Offset, Gain and unknown ones: NotImplemented. None is ignored.
 * Deinterlacing (Mono8, Mono10..16): a 2x2 pattern of frame indices; destination i gets, for every 2x2
 *   cell in row-major order, the cell's pixels whose index is i (row-major inside the cell); its width
 *   becomes k*(w/2) where k is how often i occurs in the pattern, its height h/2. An index that occurs
 *   more than twice is refused (BadParameter): the caller gives each destination two quarter images.
 * Version: 1.0.0.0, stored with the major number in the lowest byte (0x00000001).
 * Return codes: 0 success, -7 BadParameter, -17 NotImplemented.
 */
#include <stdint.h>
#include <string.h>
#include <math.h>

#define VMB_OK 0
#define VMB_BAD_PARAM (-7)
#define VMB_NOT_IMPL (-17)

typedef struct {
    uint32_t bitsPerPixel, bitsUsed, alignment, endianness, pixelLayout, bayerPattern, colorSpace;
} VmbPixelInfo;

typedef struct {
    uint32_t width, height;
    int32_t stride;
    VmbPixelInfo pixelInfo;
} VmbImageInfo;

typedef struct {
    uint32_t size;
    void *buffer;
    VmbImageInfo imageInfo;
} VmbImage;

typedef struct {
    uint32_t transformType;
    union {
        float matrix[9];
        uint32_t debayerMode;
        float gamma;
        int32_t offset;
        uint32_t gain;
    } parameter;
} VmbTransformInfo;

enum { L_MONO = 0, L_RAW = 2, L_RGB = 4, L_BGR = 5, L_RGBA = 6, L_BGRA = 7 };
enum { T_NONE = 0, T_DEBAYER = 1, T_MATRIX = 2, T_GAMMA = 3 };

typedef struct {
    uint32_t code;
    uint8_t layout, bpp, used, bayer, target;
} Fmt;

/* bayer: RGGB=0 GBRG=1 GRBG=2 BGGR=3 */
static const Fmt fmts[] = {
    {0x01080001u, L_MONO, 8, 8, 0, 1},   /* Mono8 */
    {0x01100003u, L_MONO, 16, 10, 0, 0}, /* Mono10 */
    {0x01100005u, L_MONO, 16, 12, 0, 0}, /* Mono12 */
    {0x01100025u, L_MONO, 16, 14, 0, 0}, /* Mono14 */
    {0x01100007u, L_MONO, 16, 16, 0, 1}, /* Mono16 */
    {0x01080008u, L_RAW, 8, 8, 2, 0},    /* BayerGR8 */
    {0x01080009u, L_RAW, 8, 8, 0, 0},    /* BayerRG8 */
    {0x0108000Au, L_RAW, 8, 8, 1, 0},    /* BayerGB8 */
    {0x0108000Bu, L_RAW, 8, 8, 3, 0},    /* BayerBG8 */
    {0x02180014u, L_RGB, 24, 8, 0, 1},   /* RGB8 */
    {0x02180015u, L_BGR, 24, 8, 0, 1},   /* BGR8 */
    {0x02200016u, L_RGBA, 32, 8, 0, 1},  /* RGBa8 */
    {0x02200017u, L_BGRA, 32, 8, 0, 1},  /* BGRa8 */
};
#define NFMTS ((int)(sizeof(fmts) / sizeof(fmts[0])))

static const Fmt *fmt_by_code(uint32_t code)
{
    for (int i = 0; i < NFMTS; i++)
        if (fmts[i].code == code)
            return &fmts[i];
    return NULL;
}

static const Fmt *fmt_by_info(const VmbPixelInfo *p)
{
    for (int i = 0; i < NFMTS; i++) {
        const Fmt *f = &fmts[i];
        if (f->layout != p->pixelLayout || f->bpp != p->bitsPerPixel)
            continue;
        if (f->layout == L_MONO && f->bpp == 16 && f->used != p->bitsUsed)
            continue;
        if (f->layout == L_RAW && f->bayer != p->bayerPattern)
            continue;
        return f;
    }
    return NULL;
}

static const Fmt *target_for(uint32_t layout, uint32_t bitsPerChannel)
{
    for (int i = 0; i < NFMTS; i++) {
        const Fmt *f = &fmts[i];
        if (f->target && f->layout == layout && f->used == bitsPerChannel)
            return f;
    }
    return NULL;
}

static void fill_info(const Fmt *f, uint32_t w, uint32_t h, VmbImage *img)
{
    VmbImageInfo *ii = &img->imageInfo;
    ii->width = w;
    ii->height = h;
    ii->stride = (int32_t)w;
    ii->pixelInfo.bitsPerPixel = f->bpp;
    ii->pixelInfo.bitsUsed = f->used;
    ii->pixelInfo.alignment = (f->layout == L_MONO && f->bpp == 16) ? 1u : 0u; /* LSB : MSB */
    ii->pixelInfo.endianness = 0;                                              /* little */
    ii->pixelInfo.pixelLayout = f->layout;
    ii->pixelInfo.bayerPattern = f->layout == L_RAW ? f->bayer : 0u;
    ii->pixelInfo.colorSpace = 0;
}

int32_t VmbGetImageTransformVersion(uint32_t *value)
{
    if (!value)
        return VMB_BAD_PARAM;
    *value = 0x00000001u; /* 1.0.0.0, major in the lowest byte */
    return VMB_OK;
}

int32_t VmbSetImageInfoFromPixelFormat(uint32_t pixelFormat, uint32_t width, uint32_t height, VmbImage *image)
{
    const Fmt *f = fmt_by_code(pixelFormat);
    if (!image || image->size < sizeof(VmbImage) || !f)
        return VMB_BAD_PARAM;
    fill_info(f, width, height, image);
    return VMB_OK;
}

static int32_t compatible(uint32_t inputFormat, uint32_t layout, uint32_t bitsPerChannel, const Fmt **out)
{
    if (!fmt_by_code(inputFormat))
        return VMB_BAD_PARAM;
    *out = target_for(layout, bitsPerChannel);
    return *out ? VMB_OK : VMB_NOT_IMPL;
}

int32_t VmbGetCompatiblePixelFormat(uint32_t *compatiblePixelFormat, uint32_t inputPixelFormat,
                                    uint32_t outputPixelLayout, uint32_t bitsPerChannel)
{
    const Fmt *t = NULL;
    int32_t rc;
    if (!compatiblePixelFormat)
        return VMB_BAD_PARAM;
    rc = compatible(inputPixelFormat, outputPixelLayout, bitsPerChannel, &t);
    if (rc == VMB_OK)
        *compatiblePixelFormat = t->code;
    return rc;
}

int32_t VmbSetImageInfoFromInputParameters(uint32_t inputPixelFormat, uint32_t width, uint32_t height,
                                           uint32_t outputPixelLayout, uint32_t bitsPerChannel, VmbImage *outputImage)
{
    const Fmt *t = NULL;
    int32_t rc;
    if (!outputImage || outputImage->size < sizeof(VmbImage))
        return VMB_BAD_PARAM;
    rc = compatible(inputPixelFormat, outputPixelLayout, bitsPerChannel, &t);
    if (rc == VMB_OK)
        fill_info(t, width, height, outputImage);
    return rc;
}

static unsigned gamma_apply(unsigned c, unsigned max, float gamma)
{
    double v = floor(max * pow((double)c / max, 1.0 / gamma) + 0.5);
    return (unsigned)(v < 0.0 ? 0.0 : v > max ? max : v);
}

static uint8_t clamp_round(float x)
{
    if (!(x > 0.0f)) /* also catches NaN */
        return 0;
    if (x >= 255.0f)
        return 255;
    return (uint8_t)(x + 0.5f);
}

/* position index (dy*2+dx) of red and blue in the 2x2 cell, per bayer pattern */
static const uint8_t bayer_r[4] = {0, 2, 1, 3};
static const uint8_t bayer_b[4] = {3, 1, 2, 0};

int32_t VmbImageTransform(const VmbImage *src, VmbImage *dst, const VmbTransformInfo *infos, uint32_t count)
{
    const Fmt *sf, *df;
    const float *matrix = NULL;
    int haveGamma = 0;
    uint32_t debayerMode = 0;
    float gamma = 1.0f;
    uint8_t gammaLut[256];

    if (!src || !dst || !src->buffer || !dst->buffer || (count && !infos))
        return VMB_BAD_PARAM;
    if (src->imageInfo.width != dst->imageInfo.width || src->imageInfo.height != dst->imageInfo.height)
        return VMB_BAD_PARAM;

    for (uint32_t i = 0; i < count; i++) {
        switch (infos[i].transformType) {
        case T_NONE:
            break;
        case T_DEBAYER:
            debayerMode = infos[i].parameter.debayerMode;
            if (debayerMode > 4)
                return VMB_BAD_PARAM;
            break;
        case T_MATRIX:
            matrix = infos[i].parameter.matrix;
            break;
        case T_GAMMA:
            gamma = infos[i].parameter.gamma;
            if (!(gamma > 0.0f))
                return VMB_BAD_PARAM;
            for (unsigned c = 0; c < 256; c++)
                gammaLut[c] = (uint8_t)gamma_apply(c, 255, gamma);
            haveGamma = 1;
            break;
        default: /* Offset, Gain, unknown */
            return VMB_NOT_IMPL;
        }
    }

    sf = fmt_by_info(&src->imageInfo.pixelInfo);
    df = fmt_by_info(&dst->imageInfo.pixelInfo);
    if (!sf || !df)
        return VMB_NOT_IMPL;

    const uint32_t w = src->imageInfo.width, h = src->imageInfo.height;
    const size_t n = (size_t)w * h;
    const uint8_t *s8 = (const uint8_t *)src->buffer;
    uint8_t *d8 = (uint8_t *)dst->buffer;

    if (sf == df && !haveGamma && (count == 0 || !df->target || df->layout == L_MONO)) {
        memmove(d8, s8, n * (sf->bpp / 8));
        return VMB_OK;
    }
    if (!df->target)
        return VMB_NOT_IMPL;

    const int srcMono = sf->layout == L_MONO;
    const int dstMono = df->layout == L_MONO;
    const unsigned used = sf->used, mask = used >= 16 ? 0xFFFFu : ((1u << used) - 1u);
    const int sbytes = sf->bpp / 8, dbytes = df->bpp / 8;

    for (uint32_t y = 0; y < h; y++) {
        for (uint32_t x = 0; x < w; x++) {
            size_t idx = (size_t)y * w + x;
            const uint8_t *sp = s8 + idx * sbytes;
            uint8_t *dp = d8 + idx * dbytes;
            unsigned v = 0, r = 0, g = 0, b = 0, a = 255;

            if (srcMono) {
                v = (sbytes == 1 ? sp[0] : (unsigned)(sp[0] | (sp[1] << 8))) & mask;
                r = g = b = v >> (used - 8);
            } else if (sf->layout == L_RAW && debayerMode != 0) {
                unsigned ri = bayer_r[sf->bayer & 3], bi = bayer_b[sf->bayer & 3];
                unsigned sum[3] = {0, 0, 0}, cnt[3] = {0, 0, 0}, rgb[3];
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++) {
                        int64_t nx = (int64_t)x + dx, ny = (int64_t)y + dy;
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h)
                            continue;
                        unsigned p = (unsigned)((ny & 1) * 2 + (nx & 1));
                        unsigned c = p == ri ? 0 : p == bi ? 2 : 1;
                        sum[c] += s8[(size_t)ny * w + nx];
                        cnt[c]++;
                    }
                for (int c = 0; c < 3; c++)
                    rgb[c] = cnt[c] ? (sum[c] + cnt[c] / 2) / cnt[c] : 0;
                unsigned own = (y & 1) * 2 + (x & 1);
                rgb[own == ri ? 0 : own == bi ? 2 : 1] = s8[idx];
                r = rgb[0]; g = rgb[1]; b = rgb[2];
            } else if (sf->layout == L_RAW) {
                uint32_t x0 = x & ~1u, y0 = y & ~1u;
                uint32_t x1 = x0 + 1 < w ? x0 + 1 : x0, y1 = y0 + 1 < h ? y0 + 1 : y0;
                unsigned cell[4];
                cell[0] = s8[(size_t)y0 * w + x0];
                cell[1] = s8[(size_t)y0 * w + x1];
                cell[2] = s8[(size_t)y1 * w + x0];
                cell[3] = s8[(size_t)y1 * w + x1];
                unsigned ri = bayer_r[sf->bayer & 3], bi = bayer_b[sf->bayer & 3];
                r = cell[ri];
                b = cell[bi];
                g = (cell[0] + cell[1] + cell[2] + cell[3] - r - b) / 2;
            } else {
                if (sf->layout == L_RGB || sf->layout == L_RGBA) {
                    r = sp[0]; g = sp[1]; b = sp[2];
                } else {
                    b = sp[0]; g = sp[1]; r = sp[2];
                }
                if (sbytes == 4)
                    a = sp[3];
            }

            if (dstMono) {
                unsigned m = srcMono ? v << (16 - used) : ((77 * r + 150 * g + 29 * b + 128) >> 8) << 8;
                if (dbytes == 1) {
                    dp[0] = haveGamma ? gammaLut[m >> 8] : (uint8_t)(m >> 8);
                } else {
                    unsigned o = haveGamma ? gamma_apply(m, 65535, gamma) : m;
                    dp[0] = (uint8_t)o;
                    dp[1] = (uint8_t)(o >> 8);
                }
                continue;
            }

            if (matrix) {
                float fr = (float)r, fg = (float)g, fb = (float)b;
                r = clamp_round(matrix[0] * fr + matrix[1] * fg + matrix[2] * fb);
                g = clamp_round(matrix[3] * fr + matrix[4] * fg + matrix[5] * fb);
                b = clamp_round(matrix[6] * fr + matrix[7] * fg + matrix[8] * fb);
            }
            if (haveGamma) {
                r = gammaLut[r];
                g = gammaLut[g];
                b = gammaLut[b];
            }
            if (df->layout == L_RGB || df->layout == L_RGBA) {
                dp[0] = (uint8_t)r; dp[1] = (uint8_t)g; dp[2] = (uint8_t)b;
            } else {
                dp[0] = (uint8_t)b; dp[1] = (uint8_t)g; dp[2] = (uint8_t)r;
            }
            if (dbytes == 4)
                dp[3] = (uint8_t)a;
        }
    }
    return VMB_OK;
}

int32_t VmbDeinterlaceImage(const VmbImage *src, const uint8_t *pattern, VmbImage **dstImages, uint32_t count)
{
    const Fmt *sf;
    uint32_t occ[4] = {0, 0, 0, 0}, distinct = 0;

    if (!src || !src->buffer || !pattern || !dstImages || count == 0 || count > 4)
        return VMB_BAD_PARAM;
    sf = fmt_by_info(&src->imageInfo.pixelInfo);
    if (!sf || sf->layout != L_MONO)
        return VMB_BAD_PARAM;
    for (int p = 0; p < 4; p++) {
        if (pattern[p] >= count)
            return VMB_BAD_PARAM;
        if (occ[pattern[p]]++ == 0)
            distinct++;
        if (occ[pattern[p]] > 2)
            return VMB_BAD_PARAM;
    }
    if (distinct != count)
        return VMB_BAD_PARAM;
    for (uint32_t i = 0; i < count; i++)
        if (!dstImages[i] || !dstImages[i]->buffer)
            return VMB_BAD_PARAM;

    const uint32_t w = src->imageInfo.width, h = src->imageInfo.height;
    const uint32_t cw = w / 2, ch = h / 2;
    const size_t bpp = sf->bpp / 8;
    const uint8_t *s8 = (const uint8_t *)src->buffer;

    for (uint32_t i = 0; i < count; i++) {
        VmbImage *d = dstImages[i];
        uint8_t *out = (uint8_t *)d->buffer;
        for (uint32_t cy = 0; cy < ch; cy++)
            for (uint32_t cx = 0; cx < cw; cx++)
                for (uint32_t p = 0; p < 4; p++)
                    if (pattern[p] == i) {
                        size_t sx = 2 * (size_t)cx + (p & 1), sy = 2 * (size_t)cy + (p >> 1);
                        memcpy(out, s8 + (sy * w + sx) * bpp, bpp);
                        out += bpp;
                    }
        d->imageInfo.pixelInfo = src->imageInfo.pixelInfo;
        d->imageInfo.width = occ[i] * cw;
        d->imageInfo.height = ch;
        d->imageInfo.stride = (int32_t)(occ[i] * cw);
    }
    return VMB_OK;
}
