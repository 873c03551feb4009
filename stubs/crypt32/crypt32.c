/*
 * crypt32.c - stand-in for the Windows DPAPI functions (Crypt32.dll
 * CryptProtectData / CryptUnprotectData and kernel32 LocalFree) for running
 * the app under Mono on Linux.
 *
 * Build: gcc -shared -fPIC -O2 -o libcrypt32stub.so crypt32.c
 *
 * Blob layout: "CZP1"(4) | salt(16, /dev/urandom) | data XOR keystream | tag(32)
 *   K   = SHA-256("crypt32stub-v1" | len|machine-id | len|entropy), len = be32
 *   Ke  = HMAC(K, "enc"|salt), Km = HMAC(K, "mac"|salt)
 *   keystream block i = HMAC(Ke, be32(i)),  tag = HMAC(Km, magic|salt|ciphertext)
 * Machine id: /etc/machine-id, else /var/lib/dbus/machine-id (whitespace trimmed).
 * Unprotect fails (returns 0) on a different entropy or machine, or on a
 * malformed/tampered blob. Description, reserved, prompt and flags are ignored.
 * Output buffers are malloc'd; LocalFree() frees them and returns NULL.
 * This is obfuscation bound to the machine id, not real OS key protection.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#ifndef MACHINE_ID_PATH1
#define MACHINE_ID_PATH1 "/etc/machine-id"
#endif
#ifndef MACHINE_ID_PATH2
#define MACHINE_ID_PATH2 "/var/lib/dbus/machine-id"
#endif

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

/* ---- SHA-256 ---- */
typedef struct { uint32_t h[8]; uint8_t buf[64]; uint64_t len; } sha256;
static const uint32_t K256[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
    0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
    0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
    0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
    0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
    0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
    0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha_block(sha256 *s, const uint8_t *p) {
    uint32_t w[64], a, b, c, d, e, f, g, h, t1, t2;
    int i;
    for (i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4*i] << 24 | (uint32_t)p[4*i+1] << 16 | (uint32_t)p[4*i+2] << 8 | p[4*i+3];
    for (; i < 64; i++)
        w[i] = w[i-16] + (ROR(w[i-15], 7) ^ ROR(w[i-15], 18) ^ (w[i-15] >> 3)) + w[i-7]
             + (ROR(w[i-2], 17) ^ ROR(w[i-2], 19) ^ (w[i-2] >> 10));
    a = s->h[0]; b = s->h[1]; c = s->h[2]; d = s->h[3];
    e = s->h[4]; f = s->h[5]; g = s->h[6]; h = s->h[7];
    for (i = 0; i < 64; i++) {
        t1 = h + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K256[i] + w[i];
        t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
        h = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
    }
    s->h[0] += a; s->h[1] += b; s->h[2] += c; s->h[3] += d;
    s->h[4] += e; s->h[5] += f; s->h[6] += g; s->h[7] += h;
}
static void sha_init(sha256 *s) {
    static const uint32_t iv[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,
                                   0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    memcpy(s->h, iv, sizeof iv); s->len = 0;
}
static void sha_update(sha256 *s, const void *data, size_t n) {
    const uint8_t *p = data;
    while (n--) {
        s->buf[s->len++ % 64] = *p++;
        if (s->len % 64 == 0) sha_block(s, s->buf);
    }
}
static void sha_final(sha256 *s, uint8_t out[32]) {
    uint64_t bits = s->len * 8;
    uint8_t pad = 0x80, lenb[8];
    int i;
    sha_update(s, &pad, 1);
    pad = 0;
    while (s->len % 64 != 56) sha_update(s, &pad, 1);
    for (i = 0; i < 8; i++) lenb[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha_update(s, lenb, 8);
    for (i = 0; i < 32; i++) out[i] = (uint8_t)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}

/* ---- HMAC-SHA-256 with a 32-byte key, message given as two parts ---- */
static void hmac(const uint8_t key[32], const void *m1, size_t n1,
                 const void *m2, size_t n2, uint8_t out[32]) {
    uint8_t pad[64], inner[32];
    sha256 s;
    int i;
    for (i = 0; i < 64; i++) pad[i] = (uint8_t)((i < 32 ? key[i] : 0) ^ 0x36);
    sha_init(&s); sha_update(&s, pad, 64); sha_update(&s, m1, n1); sha_update(&s, m2, n2);
    sha_final(&s, inner);
    for (i = 0; i < 64; i++) pad[i] ^= 0x36 ^ 0x5c;
    sha_init(&s); sha_update(&s, pad, 64); sha_update(&s, inner, 32); sha_final(&s, out);
}

/* ---- helpers ---- */
#define MAGIC "CZP1"
#define SALT 16
#define TAG 32
#define HDR (4 + SALT)

static int machine_id(char *out, size_t cap, size_t *len) {
    const char *paths[2] = {MACHINE_ID_PATH1, MACHINE_ID_PATH2};
    int i;
    for (i = 0; i < 2; i++) {
        FILE *f = fopen(paths[i], "rb");
        size_t n, b = 0;
        if (!f) continue;
        n = fread(out, 1, cap, f);
        fclose(f);
        while (n > 0 && (out[n-1] == '\n' || out[n-1] == '\r' || out[n-1] == ' ' || out[n-1] == '\t')) n--;
        while (b < n && (out[b] == ' ' || out[b] == '\t' || out[b] == '\n' || out[b] == '\r')) b++;
        if (n > b) { memmove(out, out + b, n - b); *len = n - b; return 1; }
    }
    return 0;
}

static void be32(uint8_t *p, uint32_t v) {
    p[0] = (uint8_t)(v >> 24); p[1] = (uint8_t)(v >> 16); p[2] = (uint8_t)(v >> 8); p[3] = (uint8_t)v;
}

/* Derive Ke, Km from machine id + entropy + salt. Returns 0 if no machine id. */
static int derive(const DATA_BLOB *ent, const uint8_t *salt, uint8_t ke[32], uint8_t km[32]) {
    char mid[256];
    size_t mlen;
    uint8_t k[32], lb[4], lbl[3 + SALT];
    sha256 s;
    uint32_t elen = (ent && ent->pbData) ? ent->cbData : 0;
    if (!machine_id(mid, sizeof mid, &mlen)) return 0;
    sha_init(&s);
    sha_update(&s, "crypt32stub-v1", 14);
    be32(lb, (uint32_t)mlen); sha_update(&s, lb, 4); sha_update(&s, mid, mlen);
    be32(lb, elen); sha_update(&s, lb, 4); if (elen) sha_update(&s, ent->pbData, elen);
    sha_final(&s, k);
    memcpy(lbl + 3, salt, SALT);
    memcpy(lbl, "enc", 3); hmac(k, lbl, sizeof lbl, "", 0, ke);
    memcpy(lbl, "mac", 3); hmac(k, lbl, sizeof lbl, "", 0, km);
    memset(k, 0, sizeof k); memset(mid, 0, sizeof mid);
    return 1;
}

static void xor_stream(const uint8_t ke[32], uint8_t *p, size_t n) {
    uint8_t ctr[4], blk[32];
    size_t i;
    for (i = 0; i < n; i++) {
        if (i % 32 == 0) { be32(ctr, (uint32_t)(i / 32)); hmac(ke, ctr, 4, "", 0, blk); }
        p[i] ^= blk[i % 32];
    }
}

static int fail(int err) { errno = err; return 0; }

/* ---- exports ---- */
EXPORT int CryptProtectData(DATA_BLOB *pDataIn, const uint16_t *szDataDescr,
                            DATA_BLOB *pOptionalEntropy, void *pvReserved,
                            void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut) {
    uint8_t ke[32], km[32], *out;
    size_t n;
    FILE *f;
    (void)szDataDescr; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (!pDataIn || !pDataOut || (pDataIn->cbData && !pDataIn->pbData)) return fail(EINVAL);
    pDataOut->cbData = 0; pDataOut->pbData = NULL;
    n = pDataIn->cbData;
    if (n > 0xFFFFFFFFu - HDR - TAG) return fail(EINVAL);
    if (!(out = malloc(HDR + n + TAG))) return fail(ENOMEM);
    memcpy(out, MAGIC, 4);
    if (!(f = fopen("/dev/urandom", "rb")) || fread(out + 4, 1, SALT, f) != SALT) {
        if (f) fclose(f);
        free(out); return fail(EIO);
    }
    fclose(f);
    if (!derive(pOptionalEntropy, out + 4, ke, km)) { free(out); return fail(ENOENT); }
    if (n) memcpy(out + HDR, pDataIn->pbData, n);
    xor_stream(ke, out + HDR, n);
    hmac(km, out, HDR + n, "", 0, out + HDR + n);
    pDataOut->cbData = (uint32_t)(HDR + n + TAG);
    pDataOut->pbData = out;
    return 1;
}

EXPORT int CryptUnprotectData(DATA_BLOB *pDataIn, uint16_t **ppszDataDescr,
                              DATA_BLOB *pOptionalEntropy, void *pvReserved,
                              void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut) {
    uint8_t ke[32], km[32], tag[TAG], diff = 0, *out;
    size_t n;
    int i;
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (ppszDataDescr) *ppszDataDescr = NULL;
    if (!pDataIn || !pDataOut || !pDataIn->pbData) return fail(EINVAL);
    pDataOut->cbData = 0; pDataOut->pbData = NULL;
    if (pDataIn->cbData < HDR + TAG || memcmp(pDataIn->pbData, MAGIC, 4)) return fail(EBADMSG);
    n = pDataIn->cbData - HDR - TAG;
    if (!derive(pOptionalEntropy, pDataIn->pbData + 4, ke, km)) return fail(ENOENT);
    hmac(km, pDataIn->pbData, HDR + n, "", 0, tag);
    for (i = 0; i < TAG; i++) diff |= tag[i] ^ pDataIn->pbData[HDR + n + i];
    if (diff) return fail(EBADMSG);
    if (!(out = malloc(n ? n : 1))) return fail(ENOMEM);   /* never NULL, even for empty data */
    memcpy(out, pDataIn->pbData + HDR, n);
    xor_stream(ke, out, n);
    pDataOut->cbData = (uint32_t)n;
    pDataOut->pbData = out;
    return 1;
}

EXPORT void *LocalFree(void *hMem) {
    free(hMem);
    return NULL;
}
