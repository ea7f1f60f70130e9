/*
 * Replacement for the three GDI+ calls that write a multi-page TIFF, which libgdiplus leaves
 * unimplemented for 1bpp images: GdipSaveImageToFile (TIFF encoder only), GdipSaveAddImage and
 * GdipSaveAdd. Mono's System.Drawing is routed to TiffSave_* by a dllmap (see install.sh); the
 * pages are written through libtiff, and everything else goes on to libgdiplus unchanged.
 */
#include <iconv.h>
#include <stdlib.h>
#include <string.h>
#include <tiffio.h>

typedef void GpImage;
typedef struct { unsigned char aGuid[16]; unsigned int intNumberOfValues; unsigned int intType; void *pValue; } EncoderParameter;
typedef struct { unsigned int intCount; EncoderParameter aParameter[1]; } EncoderParameters;
/* The public fields of a locked bitmap; libgdiplus keeps private ones behind them. */
typedef struct { unsigned int intWidth, intHeight; int intStride, intPixelFormat; unsigned char *pScan0; void *pReserved; char aPrivate[128]; } BitmapData;
typedef struct { int intX, intY, intWidth, intHeight; } GpRect;
typedef struct { unsigned int intFlags, intCount, aEntries[256]; } ColorPalette;

int GdipSaveImageToFile(GpImage *, const unsigned short *, const unsigned char *, const EncoderParameters *);
int GdipSaveAddImage(GpImage *, GpImage *, const EncoderParameters *);
int GdipSaveAdd(GpImage *, const EncoderParameters *);
int GdipGetImagePixelFormat(GpImage *, int *);
int GdipGetImageWidth(GpImage *, unsigned int *);
int GdipGetImageHeight(GpImage *, unsigned int *);
int GdipGetImageHorizontalResolution(GpImage *, float *);
int GdipGetImageVerticalResolution(GpImage *, float *);
int GdipGetImagePaletteSize(GpImage *, int *);
int GdipGetImagePalette(GpImage *, ColorPalette *, int);
int GdipBitmapLockBits(GpImage *, const GpRect *, unsigned int, int, BitmapData *);
int GdipBitmapUnlockBits(GpImage *, BitmapData *);

enum { Ok = 0, InvalidParameter = 2, Win32Error = 7 };
enum { PixelFormat1bppIndexed = 0x00030101, ImageLockModeRead = 1 };
enum { EncoderValueMultiFrame = 18, EncoderValueFlush = 20 };

static const unsigned char aTiffEncoder[16] = { 0x05, 0xF4, 0x7C, 0x55, 0x04, 0x1A, 0xD3, 0x11, 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E };
static const unsigned char aSaveFlag[16] = { 0xFC, 0x66, 0x22, 0x29, 0x40, 0xAC, 0xBF, 0x47, 0x8C, 0xFC, 0xA8, 0x5B, 0x89, 0xA6, 0x55, 0xDE };
static const unsigned char aCompression[16] = { 0x9D, 0x73, 0x9D, 0xE0, 0xD4, 0xCC, 0xEE, 0x44, 0x8E, 0xBA, 0x3F, 0xBF, 0x8B, 0xE4, 0xFC, 0x58 };
/* libtiff's compression for EncoderValue CompressionLZW (2) to CompressionNone (6). */
static const int aTiffCompression[] = { 0, 0, COMPRESSION_LZW, COMPRESSION_CCITTFAX3, COMPRESSION_CCITTFAX4, COMPRESSION_CCITTRLE, COMPRESSION_NONE };

/* The multi-frame files still open, each with the image whose Save opened it. */
static struct { GpImage *pImage; TIFF *pTiff; } aOpenFiles[16];

/* Reads the SaveFlag and Compression values; a parameter that is not there leaves its default. */
static int ReadParameters(const EncoderParameters *pParameters, int *pSaveFlag, int *pCompression)
{
    unsigned int intIndex, intValue;
    for (intIndex = 0; pParameters != NULL && intIndex < pParameters->intCount; intIndex++)
    {
        intValue = *(unsigned int *)pParameters->aParameter[intIndex].pValue;
        if (memcmp(pParameters->aParameter[intIndex].aGuid, aSaveFlag, 16) == 0)
            *pSaveFlag = intValue;
        else if (memcmp(pParameters->aParameter[intIndex].aGuid, aCompression, 16) == 0)
        {
            if (intValue < 2 || intValue > 6)
                return InvalidParameter;
            *pCompression = aTiffCompression[intValue];
        }
    }
    return Ok;
}

/* Appends the 1bpp image as one page, black and white as its palette says. */
static int WritePage(TIFF *pTiff, GpImage *pImage, int intCompression)
{
    BitmapData oData;
    ColorPalette oPalette;
    GpRect oRect = { 0, 0, 0, 0 };
    float fXResolution, fYResolution;
    unsigned int intRow;
    int intStatus, intPaletteSize;
    GdipGetImageWidth(pImage, (unsigned int *)&oRect.intWidth);
    GdipGetImageHeight(pImage, (unsigned int *)&oRect.intHeight);
    intStatus = GdipBitmapLockBits(pImage, &oRect, ImageLockModeRead, PixelFormat1bppIndexed, &oData);
    if (intStatus != Ok)
        return intStatus;
    GdipGetImageHorizontalResolution(pImage, &fXResolution);
    GdipGetImageVerticalResolution(pImage, &fYResolution);
    GdipGetImagePaletteSize(pImage, &intPaletteSize);
    GdipGetImagePalette(pImage, &oPalette, intPaletteSize);

    TIFFSetField(pTiff, TIFFTAG_SUBFILETYPE, FILETYPE_PAGE);
    TIFFSetField(pTiff, TIFFTAG_IMAGEWIDTH, oData.intWidth);
    TIFFSetField(pTiff, TIFFTAG_IMAGELENGTH, oData.intHeight);
    TIFFSetField(pTiff, TIFFTAG_BITSPERSAMPLE, 1);
    TIFFSetField(pTiff, TIFFTAG_SAMPLESPERPIXEL, 1);
    TIFFSetField(pTiff, TIFFTAG_ROWSPERSTRIP, oData.intHeight);
    TIFFSetField(pTiff, TIFFTAG_COMPRESSION, intCompression);
    /* Index 0 is black in the default palette: a set bit is then white. */
    TIFFSetField(pTiff, TIFFTAG_PHOTOMETRIC, (oPalette.aEntries[0] & 0xFF) < 0x80 ? PHOTOMETRIC_MINISBLACK : PHOTOMETRIC_MINISWHITE);
    TIFFSetField(pTiff, TIFFTAG_XRESOLUTION, fXResolution);
    TIFFSetField(pTiff, TIFFTAG_YRESOLUTION, fYResolution);
    TIFFSetField(pTiff, TIFFTAG_RESOLUTIONUNIT, RESUNIT_INCH);
    for (intRow = 0; intRow < oData.intHeight && intStatus == Ok; intRow++)
    {
        if (TIFFWriteScanline(pTiff, oData.pScan0 + intRow * oData.intStride, intRow, 0) < 0)
            intStatus = Win32Error;
    }
    GdipBitmapUnlockBits(pImage, &oData);
    if (intStatus == Ok && !TIFFWriteDirectory(pTiff))
        intStatus = Win32Error;
    return intStatus;
}

static int FindOpenFile(GpImage *pImage)
{
    int intSlot;
    for (intSlot = 0; intSlot < 16 && aOpenFiles[intSlot].pImage != pImage; intSlot++);
    return intSlot;
}

int TiffSave_SaveImageToFile(GpImage *pImage, const unsigned short *wsFileName, const unsigned char *aEncoder, const EncoderParameters *pParameters)
{
    int intPixelFormat, intSaveFlag = 0, intCompression = COMPRESSION_LZW, intSlot, intStatus;
    size_t intInLeft = 0, intOutLeft;
    char *sFileName, *pIn = (char *)wsFileName, *pOut;
    iconv_t oConverter;
    TIFF *pTiff;

    GdipGetImagePixelFormat(pImage, &intPixelFormat);
    if (memcmp(aEncoder, aTiffEncoder, 16) != 0 || intPixelFormat != PixelFormat1bppIndexed)
        return GdipSaveImageToFile(pImage, wsFileName, aEncoder, pParameters);
    intStatus = ReadParameters(pParameters, &intSaveFlag, &intCompression);
    if (intStatus != Ok)
        return intStatus;

    /* The file name comes as UTF-16; libtiff takes UTF-8. */
    while (wsFileName[intInLeft] != 0)
        intInLeft++;
    intInLeft *= 2;
    intOutLeft = intInLeft * 2 + 1;
    sFileName = pOut = calloc(intOutLeft, 1);
    oConverter = iconv_open("UTF-8", "UTF-16LE");
    iconv(oConverter, &pIn, &intInLeft, &pOut, &intOutLeft);
    iconv_close(oConverter);
    pTiff = TIFFOpen(sFileName, "w");
    free(sFileName);
    if (pTiff == NULL)
        return Win32Error;

    intStatus = WritePage(pTiff, pImage, intCompression);
    intSlot = FindOpenFile(NULL);
    if (intStatus != Ok || intSaveFlag != EncoderValueMultiFrame || intSlot == 16)
    {
        TIFFClose(pTiff);
        return intStatus;
    }
    aOpenFiles[intSlot].pImage = pImage;
    aOpenFiles[intSlot].pTiff = pTiff;
    return Ok;
}

int TiffSave_SaveAddImage(GpImage *pImage, GpImage *pNewImage, const EncoderParameters *pParameters)
{
    int intSaveFlag = 0, intCompression = COMPRESSION_LZW, intSlot = FindOpenFile(pImage);
    int intStatus = ReadParameters(pParameters, &intSaveFlag, &intCompression);
    if (intSlot == 16)
        return GdipSaveAddImage(pImage, pNewImage, pParameters);
    return intStatus != Ok ? intStatus : WritePage(aOpenFiles[intSlot].pTiff, pNewImage, intCompression);
}

int TiffSave_SaveAdd(GpImage *pImage, const EncoderParameters *pParameters)
{
    int intSaveFlag = 0, intCompression = COMPRESSION_LZW, intSlot = FindOpenFile(pImage);
    int intStatus = ReadParameters(pParameters, &intSaveFlag, &intCompression);
    if (intSlot == 16)
        return GdipSaveAdd(pImage, pParameters);
    if (intStatus == Ok && intSaveFlag == EncoderValueFlush)
    {
        TIFFClose(aOpenFiles[intSlot].pTiff);
        aOpenFiles[intSlot].pImage = NULL;
    }
    return intStatus;
}
