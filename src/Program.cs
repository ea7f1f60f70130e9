/*
 * Captures the web page named by the first argument as a list of page bitmaps and turns each one
 * into a 1-bit image with Converter.TranslateImage. It writes them as one multi-page CCITT Group 4
 * TIFF in the temp directory. The first page is saved with MultiFrame, later pages are appended
 * with FrameDimensionPage, and a Flush closes the file; the GDI+ TIFF encoder needs that order.
 * With more arguments, the TIFF is submitted through the Windows Fax COM interop to the number in
 * the second argument, on the server named in the third. Any exception prints usage to stderr and
 * returns -1.
 */
using System;
using System.Collections;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using FAXCOMEXLib;
using System.Diagnostics;
using System.Drawing;

namespace URL2Fax
{
    class Program
    {                                                         
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                    throw new Exception("Parameters required.");

                // cut a screen capture.
                WebPageBitmap wpb = new WebPageBitmap(args[0], 864, 1200, true);
                // Fetch blocks until the browser reports Complete; GetBitmaps reads the loaded
                // document, so it has to come after.
                wpb.Fetch();
                // Each page bitmap is 1728x2400, twice the 864x1200 browser viewport, because
                // GetBitmaps scales the visible region up to fill it.
                ArrayList bitmaps = wpb.GetBitmaps(864 * 2, 1200 * 2);

                System.Drawing.Imaging.Encoder oEncoderComp = System.Drawing.Imaging.Encoder.Compression;
                System.Drawing.Imaging.Encoder oEncoderSave = System.Drawing.Imaging.Encoder.SaveFlag;

                EncoderParameters imagingEncoderParameters;

                // Slot 0 holds the save flag and is replaced for each phase of the multi-frame
                // save; slot 1 keeps CCITT4 compression for every frame.
                imagingEncoderParameters = new EncoderParameters(2);
                imagingEncoderParameters.Param[0] = new EncoderParameter(oEncoderSave, (long)EncoderValue.MultiFrame);
                imagingEncoderParameters.Param[1] = new EncoderParameter(oEncoderComp, (long)EncoderValue.CompressionCCITT4);

                // save it.
                System.Drawing.Bitmap oImage, oMonoImage;
                // TranslateImage replaces this bitmap through ref, so its contents are never used.
                oMonoImage = new Bitmap(864 * 2, 1200 * 2);
                
                string sBitmapFile = args[0];
                
                Converter.TranslateImage((Bitmap)bitmaps[0], ref oMonoImage);
                // oImage keeps the first frame, because later pages and the final flush must be
                // added through the image that began the file.
                oImage = oMonoImage;

                sBitmapFile = sBitmapFile.Replace('\\', '/').TrimEnd('/');
                // Only the last path segment is kept, and invalid file-name characters become
                // underscores: "a\b/x:y/" becomes "a/b/x:y", then "x:y", then "x_y.tif".
                sBitmapFile = Path.Combine(Path.GetTempPath(), string.Join("_", sBitmapFile.Split('/')[sBitmapFile.Split('/').Length - 1].Split(Path.GetInvalidFileNameChars())) + ".tif");
                
                oImage.Save(sBitmapFile, GetEncoderInfo("image/tiff"), imagingEncoderParameters);
                // Pages after the first are added as new frames of the page dimension.
                imagingEncoderParameters.Param[0] = new EncoderParameter(oEncoderSave, (long)EncoderValue.FrameDimensionPage);

                for (int intIndex = 1; intIndex < bitmaps.Count; intIndex++)
                {
                    oMonoImage = new Bitmap(864 * 2, 1200 * 2);
                    Converter.TranslateImage((Bitmap)bitmaps[intIndex], ref oMonoImage);
                    oImage.SaveAdd(oMonoImage, imagingEncoderParameters);
                }

                // Flush ends the multi-frame file; without it, the TIFF would not be completed.
                imagingEncoderParameters.Param[0] = new EncoderParameter(oEncoderSave, (long)EncoderValue.Flush);
                oImage.SaveAdd(imagingEncoderParameters);
                Console.WriteLine(string.Format("Image saved to {0}", sBitmapFile));

                if (args.Length > 1)
                {
                    FaxDocument doc = new FaxDocumentClass();
                    FaxServer svr = new FaxServerClass();

                    doc.Body = sBitmapFile;
                    doc.Recipients.Add(args[1], "Fax Recipient");
                    // No receipt, no cover page, and the fax is sent at once.
                    doc.ReceiptType = FAX_RECEIPT_TYPE_ENUM.frtNONE;
                    doc.CoverPageType = FAX_COVERPAGE_TYPE_ENUM.fcpNONE;
                    doc.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstNOW;

                    // The document is submitted through a connected server, so Connect must come
                    // first and Disconnect last.
                    svr.Connect(args[2]);
                    doc.ConnectedSubmit(svr);
                    svr.Disconnect();

                    Console.WriteLine(string.Format("FAX Scheduled for {0} on {1}", args[1], args[2]));
                }

                return 0;
            }
            catch (Exception x)
            {
                TextWriter oErrorWriter = Console.Error;
                oErrorWriter.WriteLine(x.ToString() + System.Environment.NewLine + x.StackTrace);
                oErrorWriter.WriteLine("Usage: URL2FAX.EXE URL [FAXNumber] [FAXServerName]");
                oErrorWriter.WriteLine("This program will create a FAX image of the URL and place it in the temp directory.");
                oErrorWriter.WriteLine("If you provide FAXNumber and FAXServerName, it will send the TIF to the Windows Fax ");
                oErrorWriter.WriteLine("Printer server specified, delivering it to phone number specified.");
                return -1;
            }
        }

        /// <summary>
        /// Scans the installed encoders for an exact MimeType match and returns null when none
        /// matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }


    }
}
