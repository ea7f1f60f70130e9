using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace URL2Fax
{
    public static class Converter
    {
        /// <summary>
        /// Translates a bitmap image into a monochrome image with a dither.
        /// </summary>
        /// <param name="OriginalBitmap">Bitmap to convert to Monochrome image.  Should be 24 or 32-bit image.</param>
        /// <param name="MonochromeBitmap">
        /// Monochromatic image to replace.  Input image should match the height and width
        /// of the original image.
        /// </param>
        public static void TranslateImage(System.Drawing.Bitmap OriginalBitmap, ref System.Drawing.Bitmap MonochromeBitmap)
        {
            Bitmap oConvertedBitmap = ConvertToRGB(OriginalBitmap);
            // This 196 x 204 DPI resolution is carried into the monochrome bitmap and written to
            // the TIFF.
            oConvertedBitmap.SetResolution(196f, 204f);
            MonochromeBitmap = ConvertToMonochrome(oConvertedBitmap);
            oConvertedBitmap.Dispose();
        }

        /// <summary>
        /// Takes a bitmap, and draws it onto a new 32-bit RGB image.
        /// </summary>
        /// <param name="OriginalBitmap">Input bitmap (returned from WebBrowser)</param>
        /// <returns>New bitmap with image data</returns>
        public static System.Drawing.Bitmap ConvertToRGB(System.Drawing.Bitmap OriginalBitmap)
        {
            Bitmap oNewBitmap = new Bitmap(OriginalBitmap.Width,
                        OriginalBitmap.Height, PixelFormat.Format32bppArgb);
            if (OriginalBitmap.HorizontalResolution > 0 && OriginalBitmap.VerticalResolution > 0)
                oNewBitmap.SetResolution(OriginalBitmap.HorizontalResolution, OriginalBitmap.VerticalResolution);
            Graphics g = Graphics.FromImage(oNewBitmap);
            g.DrawImageUnscaled(OriginalBitmap, 0, 0);
            g.Dispose();
            
            return oNewBitmap;
        }

        /// <summary>
        /// Convert an image into a monochrome image, dithering the colors.
        /// </summary>
        /// <param name="Original">Bitmap of the original image, which should be 24 or 32-bit.</param>
        public static System.Drawing.Bitmap ConvertToMonochrome(Bitmap Original)
        {

            Bitmap oNewBitmap = null;
            
            // The byte reading below assumes 4 bytes per pixel, so any other format is redrawn as
            // 32bpp ARGB first.
            if (Original.PixelFormat != PixelFormat.Format32bppArgb)
            {
                oNewBitmap = ConvertToRGB(Original);
            }
            else
            {
                oNewBitmap = Original;
            }

            // The pixels are copied out so the loop can index plain bytes. A stride of width * 4
            // means the rows are tightly packed.
            BitmapData oBitmapData = oNewBitmap.LockBits(new Rectangle(0,0,oNewBitmap.Width, oNewBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int intByteCount = oBitmapData.Stride * oBitmapData.Height;
            byte[] bBytes = new byte[intByteCount];
            Marshal.Copy(oBitmapData.Scan0, bBytes, 0, intByteCount);
            oNewBitmap.UnlockBits(oBitmapData);


            Bitmap oMonoBitmap = new Bitmap(oNewBitmap.Width, oNewBitmap.Height, PixelFormat.Format1bppIndexed);
            if (oNewBitmap.HorizontalResolution > 0 && oNewBitmap.VerticalResolution > 0)
                oMonoBitmap.SetResolution(oNewBitmap.HorizontalResolution, oNewBitmap.VerticalResolution);
            BitmapData oMonoBitmapData = oMonoBitmap.LockBits(new Rectangle(0, 0, oMonoBitmap.Width, oMonoBitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

            intByteCount = oMonoBitmapData.Stride * oMonoBitmapData.Height;
            byte[] oMonoBytes = new byte[intByteCount];

            int intOriginalOffset = 0;
            int intMonoOffset = 0;

            int intBitCounter = 0;
            byte btCurrentByteValue = 0;
            // Pixels are packed 8 to a byte with the most significant bit first. A set bit is
            // palette index 1 of the default 1bpp palette.
            int intBit = 128;
            int intRows = oNewBitmap.Height;
            int intCols = oNewBitmap.Width;

            bool bOdd = true;

            byte btWhite = 0xE0;
            // These are bit masks for the random threshold. A channel passes only when it has all
            // the mask bits set.
            int[] intRandomSet = new int[]{0x80, 0x80, 0xC0, 0xC0, 0xE0};
            
            bool bOddTest = true;

            int intRandomIndex = 0;
            System.Random oRandom = new Random();
            
            for(int intRow=0;intRow<intRows; intRow++)
            {
                intOriginalOffset = intRow * oBitmapData.Stride;
                intMonoOffset = intRow * oMonoBitmapData.Stride;
                btCurrentByteValue = 0;
                intBit = 128;
                
                // bOdd flips every row and bOddTest flips every column. The bGreenAndRedPass test
                // applies only where at least one of them is true, which gives a patterned dither.
                bOdd = !bOdd;

                for (int intColumn = 0; intColumn < intCols; intColumn++)
                {
                    bOddTest = !bOddTest;
                    

                    // Next(4) returns 0 to 3, so the index picks one of the first four masks.
                    intRandomIndex = oRandom.Next(4);
                
                    // This is true when the byte at offset 0 or offset 1 has its top three bits
                    // set. In 32bpp ARGB those bytes are blue and green.
                    bool bBlueOrGreenWhite = !((bBytes[intOriginalOffset] & btWhite) != btWhite && (bBytes[intOriginalOffset + 1] & btWhite) != btWhite) || (bBytes[intOriginalOffset] & btWhite) == btWhite;
                    // Offsets 1 and 2 are green and red. The test passes when both contain the
                    // random mask.
                    bool bGreenAndRedPass = (bBytes[intOriginalOffset + 1] & bBytes[intOriginalOffset + 2] & intRandomSet[intRandomIndex]) == intRandomSet[intRandomIndex];
                    // This passes when all three colour channels contain the random mask.
                    bool bCombo = (bBytes[intOriginalOffset] & bBytes[intOriginalOffset + 1] & bBytes[intOriginalOffset + 2] & intRandomSet[intRandomIndex]) == intRandomSet[intRandomIndex];

                    if (bBlueOrGreenWhite || ( bGreenAndRedPass && (bOddTest || bOdd)) || bCombo)
                    {
                        btCurrentByteValue += (byte)intBit;
                    }

                    // After 8 pixels the byte is full. It is stored and a new byte is started at
                    // bit 128.
                    if (intBit == 1)
                    {
                        oMonoBytes[intMonoOffset] = btCurrentByteValue;
                        intMonoOffset++;
                        btCurrentByteValue = 0;
                        intBit = 128;
                    }
                    else
                    {
                        intBit = intBit >> 1;
                    }

                    intOriginalOffset += 4;
                }

                // A width that is not a multiple of 8 leaves a partial byte. For example, a width
                // of 1730 gives 216 full bytes plus 2 bits. Width 1728 fills exactly 216 bytes.
                if (intBit != 128)
                {
                    oMonoBytes[intMonoOffset] = btCurrentByteValue;
                }
            }

            // The whole buffer is written back, including the stride padding, which stays zero.
            Marshal.Copy(oMonoBytes, 0, oMonoBitmapData.Scan0, intByteCount);
            oMonoBitmap.UnlockBits(oMonoBitmapData);

            return oMonoBitmap;
        }

    }
}
