/*
 * Hosts a WinForms WebBrowser at a fixed viewport size, loads a URL into it, and renders the page
 * as a series of screenshots, one per screenful. Fetch must run first: it pumps messages until the
 * browser reports Complete. GetBitmaps then scrolls the document body one client height at a time
 * and captures each position into its own scaled bitmap.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;

namespace URL2Fax
{
    class WebPageBitmap
    {
        private WebBrowser WebBrowser; 
        private string Url;
        private int Width;
        private int Height;
        private bool IsReady;

        /// <summary>
        /// The width and height set the browser size and are also the source region that GetBitmaps
        /// later scales up.
        /// </summary>
        public WebPageBitmap(string url, int width, int height, bool ScrollBarsEnabled)
        {
            Url = url;
            Width = width;
            Height = height;

            WebBrowser = new WebBrowser();
            WebBrowser.ScriptErrorsSuppressed = true;
            WebBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(DocumentCompletedEventHandler);
            WebBrowser.Size = new Size(width, height);
            WebBrowser.ScrollBarsEnabled = ScrollBarsEnabled;            
        }

        public void Fetch()
        {
            WebBrowser.Navigate(Url);
            // Application.DoEvents lets the browser carry out navigation on this same thread while
            // the loop waits for Complete.
            while (WebBrowser.ReadyState != WebBrowserReadyState.Complete)
            {
                Application.DoEvents();
            }
        }

        private void DocumentCompletedEventHandler(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            IsReady = true;
        }
                        
        ~WebPageBitmap()
        {
           
        }

        internal ArrayList GetBitmaps(int BitmapWidth, int BitmapHeight)
        {
            ArrayList bitmaps = new ArrayList();

            // The page count is the scroll height divided by the client height, rounded up: 3000
            // over 1200 is 2.5, so three pages are captured.
            int PageCount = Convert.ToInt32(Math.Ceiling(((double)WebBrowser.Document.Body.ScrollRectangle.Height / WebBrowser.Document.Body.ClientRectangle.Height)));

            for (int intPage = 0; intPage < PageCount; intPage++)
            {
                WebBrowser.Document.Body.ScrollTop = WebBrowser.Document.Body.ClientRectangle.Height * intPage;
                Bitmap oOriginalBitmap = new Bitmap(BitmapWidth, BitmapHeight);
                Rectangle oBitmapRect = new Rectangle(0, 0, BitmapWidth, BitmapHeight);
                // The raw capture is used only as a source for the scaled copy and is disposed
                // right after.
                WebBrowser.DrawToBitmap(oOriginalBitmap, oBitmapRect);
                
                Bitmap oNewBitmap = new Bitmap(BitmapWidth, BitmapHeight);
                Graphics g = System.Drawing.Graphics.FromImage(oNewBitmap);

                // This copies the region Width x Height of the capture, scaled to fill the whole
                // BitmapWidth x BitmapHeight bitmap.
                g.DrawImage(oOriginalBitmap, oBitmapRect, 0, 0, Width, Height, GraphicsUnit.Pixel);
                g.Dispose();
                oOriginalBitmap.Dispose();

                // The returned bitmaps are not disposed here; the caller owns them.
                bitmaps.Add(oNewBitmap);
            }
                                                
            return bitmaps;
        }
    }
}
