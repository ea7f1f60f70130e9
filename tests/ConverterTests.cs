/*
 * Checks Converter's conversion to 1bpp by filling bitmaps with one colour, passing them through
 * TranslateImage or ConvertToMonochrome, and reading rows back as packed bytes. Filled builds each
 * input, and Row copies one row out of the locked result, so each test compares whole bytes: white
 * pixels come back as set bits and black as clear ones.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace URL2Fax.Tests
{
    /// <summary>
    /// Converter's dither, through its public calls.
    /// </summary>
    public class ConverterTests
    {
        private static Bitmap Filled(int intWidth, int intHeight, PixelFormat oFormat, Color oColor)
        {
            Bitmap oBitmap = new Bitmap(intWidth, intHeight, oFormat);
            using (Graphics g = Graphics.FromImage(oBitmap))
            {
                g.Clear(oColor);
            }
            return oBitmap;
        }

        /// <summary>
        /// The packed bytes of one row of a 1bpp bitmap, without the stride's padding.
        /// </summary>
        private static byte[] Row(Bitmap oMonoBitmap, int intRow)
        {
            BitmapData oData = oMonoBitmap.LockBits(new Rectangle(0, 0, oMonoBitmap.Width, oMonoBitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
            // This is one bit per pixel, rounded up to whole bytes, so 24 pixels give 3 bytes and
            // 10 give 2; the rest of the stride is padding and is left out.
            byte[] bRow = new byte[(oMonoBitmap.Width + 7) / 8];
            Marshal.Copy(oData.Scan0 + intRow * oData.Stride, bRow, 0, bRow.Length);
            // Unlocking before returning lets the next Row call lock the same bitmap again.
            oMonoBitmap.UnlockBits(oData);
            return bRow;
        }

        [Theory]
        [InlineData(255, 0xFF)]
        [InlineData(0, 0x00)]
        public void TranslateImageGivesFaxBitmap(int intGrey, int intExpected)
        {
            // This bitmap only fills the ref argument; the size check below shows that
            // TranslateImage puts a new 24 by 3 bitmap in its place.
            Bitmap oMonoBitmap = new Bitmap(1, 1);
            Converter.TranslateImage(Filled(24, 3, PixelFormat.Format32bppArgb, Color.FromArgb(intGrey, intGrey, intGrey)), ref oMonoBitmap);

            Assert.Equal(PixelFormat.Format1bppIndexed, oMonoBitmap.PixelFormat);
            Assert.Equal(new Size(24, 3), oMonoBitmap.Size);
            Assert.Equal(196f, oMonoBitmap.HorizontalResolution);
            Assert.Equal(204f, oMonoBitmap.VerticalResolution);
            for (int intRow = 0; intRow < 3; intRow++)
            {
                Assert.Equal(new byte[] { (byte)intExpected, (byte)intExpected, (byte)intExpected }, Row(oMonoBitmap, intRow));
            }
        }

        [Fact]
        public void PartialLastByteIsWritten()
        {
            Bitmap oMonoBitmap = new Bitmap(1, 1);
            Converter.TranslateImage(Filled(10, 2, PixelFormat.Format32bppArgb, Color.White), ref oMonoBitmap);

            // Ten white pixels fill the first byte and the top two bits of the second, 11000000 or
            // 0xC0; the low six bits are padding and stay clear. Row 1 is the last row.
            Assert.Equal(new byte[] { 0xFF, 0xC0 }, Row(oMonoBitmap, 1));
        }

        /// <summary>
        /// A 24bpp bitmap, as made here with no resolution, is redrawn and dithered.
        /// </summary>
        [Fact]
        public void ConvertToMonochromeTakesOtherFormats()
        {
            Bitmap oMonoBitmap = Converter.ConvertToMonochrome(Filled(16, 2, PixelFormat.Format24bppRgb, Color.White));

            Assert.Equal(new byte[] { 0xFF, 0xFF }, Row(oMonoBitmap, 1));
        }
    }
}
