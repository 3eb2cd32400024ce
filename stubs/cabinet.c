/* Stand-in for Windows' cabinet.dll (the Compression API), which Linux lacks: the six functions
   that src/Lzms.cs imports, with the LZMS work handed to wimlib. Built off Windows only. */
#include <stdlib.h>
#include <wimlib.h>

#define COMPRESS_ALGORITHM_LZMS 5

static int Create(unsigned alg, void **h) { return alg == COMPRESS_ALGORITHM_LZMS && (*h = malloc(1)) != NULL; }
int CreateCompressor(unsigned alg, void *routines, void **h) { return Create(alg, h); }
int CreateDecompressor(unsigned alg, void *routines, void **h) { return Create(alg, h); }
int CloseCompressor(void *h) { free(h); return 1; }
int CloseDecompressor(void *h) { free(h); return 1; }

/* The block is the whole input; fails when the output does not fit in dstLen. */
int Compress(void *h, const void *src, size_t srcLen, void *dst, size_t dstLen, size_t *outLen)
{
    struct wimlib_compressor *c;
    if (wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, srcLen, 0, &c)) return 0;
    *outLen = wimlib_compress(src, srcLen, dst, dstLen, c);
    wimlib_free_compressor(c);
    return *outLen != 0;
}

/* dstLen is the exact original size; fails on data that is not valid LZMS. */
int Decompress(void *h, const void *src, size_t srcLen, void *dst, size_t dstLen, size_t *outLen)
{
    struct wimlib_decompressor *d;
    if (wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, dstLen, &d)) return 0;
    int bad = wimlib_decompress(src, srcLen, dst, dstLen, d);
    wimlib_free_decompressor(d);
    *outLen = bad ? 0 : dstLen;
    return !bad;
}
