/*
 * Stand-in for the vendor's native RMSFlate.dll, which can't be had here.
 * It exports the five functions that src/MyEvviriaSign.asmx.cs declares and does their work with
 * Debian's zlib and OpenSSL libcrypto:
 *   fnGetLength / fnRMSFlateEncode / fnRMSFlateDecode  zlib (flate) compression and decompression
 *   fnCreateRSAKey                                     an RSA key pair: Base64 of DER (SubjectPublicKeyInfo,
 *                                                      private key), one line of text each
 *   fnRSASign                                          Base64 of an RSA PKCS#1 v1.5 SHA-256 signature
 * Built by src/MyEvviriaSign.csproj into src/bin/RMSFlate.dll, the name Mono's DllImport tries first.
 */
#include <stdlib.h>
#include <string.h>
#include <zlib.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

typedef int BOOL;

/* Size of data once inflated, or -1 when it is not a whole zlib stream. */
static long inflated_size(const unsigned char *in, int inSize, unsigned char *out)
{
    unsigned char scratch[16384];
    z_stream zs;
    long total = 0;
    int ret;

    memset(&zs, 0, sizeof(zs));
    if (inflateInit(&zs) != Z_OK)
        return -1;
    zs.next_in = (unsigned char *)in;
    zs.avail_in = (uInt)inSize;
    do {
        zs.next_out = scratch;
        zs.avail_out = sizeof(scratch);
        ret = inflate(&zs, Z_NO_FLUSH);
        if (ret != Z_OK && ret != Z_STREAM_END)
            break;
        if (out)
            memcpy(out + total, scratch, sizeof(scratch) - zs.avail_out);
        total += sizeof(scratch) - zs.avail_out;
    } while (ret != Z_STREAM_END);
    inflateEnd(&zs);
    return ret == Z_STREAM_END ? total : -1;
}

/* Compressed copy of in (the caller frees it), its size in *outSize. */
static unsigned char *deflated(const unsigned char *in, int inSize, uLongf *outSize)
{
    unsigned char *buf;

    *outSize = compressBound((uLong)inSize);
    buf = malloc(*outSize);
    if (buf && compress2(buf, outSize, in, (uLong)inSize, Z_BEST_COMPRESSION) != Z_OK) {
        free(buf);
        buf = NULL;
    }
    if (!buf)
        *outSize = 0;
    return buf;
}

void fnGetLength(const unsigned char *inByte, int inSize, int *outSize, BOOL bEncode)
{
    if (bEncode) {
        uLongf size;
        free(deflated(inByte, inSize, &size));
        *outSize = (int)size;
    } else {
        long size = inflated_size(inByte, inSize, NULL);
        *outSize = size < 0 ? 0 : (int)size;
    }
}

void fnRMSFlateEncode(const unsigned char *inByte, int inSize, unsigned char *outByte)
{
    uLongf size;
    unsigned char *buf = deflated(inByte, inSize, &size);

    if (buf)
        memcpy(outByte, buf, size);
    free(buf);
}

void fnRMSFlateDecode(const unsigned char *inByte, int inSize, unsigned char *outByte)
{
    /* outByte has the size that fnGetLength gave for the same data */
    inflated_size(inByte, inSize, outByte);
}

/* Base64 of data on one line (the caller frees it). */
static char *base64(const unsigned char *data, int len)
{
    char *text = malloc(4 * ((len + 2) / 3) + 1);

    if (text)
        EVP_EncodeBlock((unsigned char *)text, data, len);
    return text;
}

/* The pair made by the sizing call, handed out by the call that follows on the same thread. */
static __thread char *pendingPub, *pendingPrv;

static void make_key_pair(int bits)
{
    EVP_PKEY *key = EVP_RSA_gen((unsigned int)bits);
    unsigned char *der = NULL;
    int len;

    free(pendingPub);
    free(pendingPrv);
    pendingPub = pendingPrv = NULL;
    if (!key)
        return;
    if ((len = i2d_PUBKEY(key, &der)) > 0)
        pendingPub = base64(der, len);
    OPENSSL_free(der);
    der = NULL;
    if ((len = i2d_PrivateKey(key, &der)) > 0)
        pendingPrv = base64(der, len);
    OPENSSL_free(der);
    EVP_PKEY_free(key);
}

/* inByteSeed is not read: it comes without a length, and OpenSSL's generator seeds itself. */
void fnCreateRSAKey(int inBites, const unsigned char *inByteSeed, unsigned char *outBytePubKey, int *outPubKeySize,
                    unsigned char *outBytePrvKey, int *outPrvKeySize)
{
    (void)inByteSeed;
    if (!outBytePubKey || !outBytePrvKey) {
        make_key_pair(inBites);
        *outPubKeySize = pendingPub ? (int)strlen(pendingPub) : 0;
        *outPrvKeySize = pendingPrv ? (int)strlen(pendingPrv) : 0;
        return;
    }
    if (pendingPub && pendingPrv && *outPubKeySize >= (int)strlen(pendingPub) && *outPrvKeySize >= (int)strlen(pendingPrv)) {
        *outPubKeySize = (int)strlen(pendingPub);
        *outPrvKeySize = (int)strlen(pendingPrv);
        memcpy(outBytePubKey, pendingPub, *outPubKeySize);
        memcpy(outBytePrvKey, pendingPrv, *outPrvKeySize);
    } else {
        *outPubKeySize = *outPrvKeySize = 0;
    }
    free(pendingPub);
    free(pendingPrv);
    pendingPub = pendingPrv = NULL;
}

/* Data and key are NUL-terminated strings; the key is what fnCreateRSAKey made. */
void fnRSASign(const unsigned char *inByteData, const unsigned char *inBytePrvKey, unsigned char *outByteSign,
               int *outSignSize)
{
    size_t keyTextLen = strlen((const char *)inBytePrvKey), sigLen = 0;
    unsigned char *keyDer = malloc(keyTextLen / 4 * 3 + 3), *sig = NULL;
    const unsigned char *p = keyDer;
    EVP_PKEY *key = NULL;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    char *text = NULL;
    int keyLen;

    *outSignSize = 0;
    keyLen = keyDer ? EVP_DecodeBlock(keyDer, inBytePrvKey, (int)keyTextLen) : -1;
    if (keyLen > 0)
        key = d2i_AutoPrivateKey(NULL, &p, keyLen);
    if (key && ctx && EVP_DigestSignInit(ctx, NULL, EVP_sha256(), NULL, key) == 1
        && EVP_DigestSign(ctx, NULL, &sigLen, inByteData, strlen((const char *)inByteData)) == 1
        && (sig = malloc(sigLen)) != NULL
        && EVP_DigestSign(ctx, sig, &sigLen, inByteData, strlen((const char *)inByteData)) == 1
        && (text = base64(sig, (int)sigLen)) != NULL) {
        *outSignSize = (int)strlen(text);
        if (outByteSign)
            memcpy(outByteSign, text, *outSignSize);
    }
    free(text);
    free(sig);
    EVP_MD_CTX_free(ctx);
    EVP_PKEY_free(key);
    free(keyDer);
}
