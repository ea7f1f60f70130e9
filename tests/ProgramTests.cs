/*
 * Runs the built program as its own mono process, the way a user would, and checks its exit
 * status, what it prints and the files it leaves in the temp directory. WritePage makes a fresh
 * HTML file for each test, which is passed as a file URL or served once over local HTTP. The
 * expectations follow the program's naming: the capture is saved in the temp directory as the
 * URL's last path segment plus .tif, and a queued fax is a copy of that file under the server's
 * folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace URL2Fax.Tests
{
    /// <summary>
    /// The program's jobs, each through the built URL2FAX.exe run under mono as a user runs it.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Runs URL2FAX.exe with the given arguments and returns its exit status and its output.
        /// </summary>
        private static int Run(string sArguments, out string sOutput, out string sError)
        {
            // Converter's assembly is the program itself, and its path is quoted so a path with
            // spaces stays one argument.
            ProcessStartInfo oStartInfo = new ProcessStartInfo("mono", "\"" + typeof(Converter).Assembly.Location + "\" " + sArguments);
            oStartInfo.UseShellExecute = false;
            oStartInfo.RedirectStandardOutput = true;
            oStartInfo.RedirectStandardError = true;
            using (Process oProcess = Process.Start(oStartInfo))
            {
                // Standard error is drained in the background while standard output is read, so a
                // child that fills one pipe can't stall while the test waits on the other.
                System.Threading.Tasks.Task<string> oErrorTask = oProcess.StandardError.ReadToEndAsync();
                sOutput = oProcess.StandardOutput.ReadToEnd();
                sError = oErrorTask.Result;
                // Both streams are already at their end; waiting makes ExitCode available.
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        /// <summary>
        /// Writes an HTML page of 100 lines, two screens high, under a new name in the temp
        /// directory, and returns its file name.
        /// </summary>
        private static string WritePage()
        {
            StringBuilder oPage = new StringBuilder("<html><body>\n");
            for (int intLine = 0; intLine < 100; intLine++)
            {
                oPage.AppendFormat("<p>Line {0} of the page</p>\n", intLine);
            }
            // A new GUID name keeps runs and tests from sharing a page or its TIFF.
            string sFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(sFile, oPage.Append("</body></html>").ToString());
            return sFile;
        }

        [Fact]
        public void CaptureWritesFaxTiff()
        {
            string sPage = WritePage(), sOutput, sError;
            // A page named x.html is expected to be saved as x.html.tif in the same temp
            // directory.
            string sTiff = Path.Combine(Path.GetTempPath(), Path.GetFileName(sPage) + ".tif");

            Assert.Equal(0, Run(new Uri(sPage).AbsoluteUri, out sOutput, out sError));
            Assert.Equal("Image saved to " + sTiff, sOutput.Trim());
            using (Image oTiff = Image.FromFile(sTiff))
            {
                // The 100-line page is two screens high, and the test expects one frame per
                // screen.
                Assert.Equal(2, oTiff.GetFrameCount(FrameDimension.Page));
                for (int intPage = 0; intPage < 2; intPage++)
                {
                    oTiff.SelectActiveFrame(FrameDimension.Page, intPage);
                    Assert.Equal(new Size(1728, 2400), oTiff.Size);
                    Assert.Equal(196f, oTiff.HorizontalResolution);
                    Assert.Equal(204f, oTiff.VerticalResolution);
                    // Tag 0x0103 is the TIFF Compression field, and 4 means CCITT Group 4.
                    Assert.Equal(4, BitConverter.ToInt16(oTiff.GetPropertyItem(0x0103).Value, 0));
                    // The page's background, right of the text, stays white.
                    Assert.Equal(Color.White.ToArgb(), ((Bitmap)oTiff).GetPixel(1727, 0).ToArgb());
                }
            }
        }

        [Fact]
        public void CaptureOfUrlEndingInSlashIsNamedForItsFolder()
        {
            // Binding port 0 lets the system pick a free port, and stopping the listener frees
            // that port for the HttpListener below.
            TcpListener oPortFinder = new TcpListener(IPAddress.Loopback, 0);
            oPortFinder.Start();
            int intPort = ((IPEndPoint)oPortFinder.LocalEndpoint).Port;
            oPortFinder.Stop();
            string sFolder = Guid.NewGuid().ToString("N"), sOutput, sError;
            using (HttpListener oListener = new HttpListener())
            {
                oListener.Prefixes.Add("http://localhost:" + intPort + "/");
                oListener.Start();
                // Serves one request and then ends; GetContext blocks until that request arrives.
                System.Threading.Tasks.Task.Run(() =>
                {
                    HttpListenerContext oContext = oListener.GetContext();
                    byte[] bPage = File.ReadAllBytes(WritePage());
                    oContext.Response.OutputStream.Write(bPage, 0, bPage.Length);
                    oContext.Response.Close();
                });

                // The URL ends in a slash, so the folder name before it must name the TIFF.
                Assert.Equal(0, Run("http://localhost:" + intPort + "/" + sFolder + "/", out sOutput, out sError));
            }
            Assert.Equal("Image saved to " + Path.Combine(Path.GetTempPath(), sFolder + ".tif"), sOutput.Trim());
        }

        [Fact]
        public void FaxIsQueuedOnServer()
        {
            string sPage = WritePage(), sServer = Guid.NewGuid().ToString("N"), sOutput, sError;

            Assert.Equal(0, Run(new Uri(sPage).AbsoluteUri + " 5551234 " + sServer, out sOutput, out sError));
            Assert.Contains("FAX Scheduled for 5551234 on " + sServer, sOutput);
            // Submitting copies the Body file to <temp>/<server>/<number>.tif, so both files hold
            // the same bytes.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), Path.GetFileName(sPage) + ".tif")), File.ReadAllBytes(Path.Combine(Path.GetTempPath(), sServer, "5551234.tif")));
        }

        [Fact]
        public void FaxNumberWithoutServerPrintsUsageAfterSaving()
        {
            string sPage = WritePage(), sOutput, sError;

            // A number without a server still exits with 255 only after the TIFF has been written,
            // as the check below shows.
            Assert.Equal(255, Run(new Uri(sPage).AbsoluteUri + " 5551234", out sOutput, out sError));
            Assert.Contains("Usage: URL2FAX.EXE URL [FAXNumber] [FAXServerName]", sError);
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), Path.GetFileName(sPage) + ".tif")));
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndFails()
        {
            string sOutput, sError;
            Assert.Equal(255, Run("", out sOutput, out sError));
            Assert.Contains("Parameters required.", sError);
            Assert.Contains("Usage: URL2FAX.EXE URL [FAXNumber] [FAXServerName]", sError);
        }
    }
}
