// Stand-in for the WebBrowser control's engine. Mono's WebBrowser needs Gecko through gluezilla,
// which is not to be had here, so this plain renderer takes its place: Navigate reads the document
// at the URL, drops its markup and lays its text out as lines in one monospace font. It holds only
// what WebPageBitmap uses. The page completes inside Navigate, so no window messages are pumped
// and no display is needed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace URL2Fax
{
    class WebBrowser
    {
        private const int LineHeight = 20;
        private Font oFont = new Font(FontFamily.GenericMonospace, 16f, GraphicsUnit.Pixel);

        public bool ScriptErrorsSuppressed { get; set; }
        public bool ScrollBarsEnabled { get; set; }
        public Size Size { get; set; }
        public WebBrowserReadyState ReadyState { get; private set; }
        public HtmlDocument Document { get; private set; }
        public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

        /// <summary>
        /// Reads the page and lays it out. A URL that can't be read throws.
        /// </summary>
        public void Navigate(string urlString)
        {
            WebClient oClient = new WebClient();
            oClient.Encoding = Encoding.UTF8;
            string sText = Regex.Replace(oClient.DownloadString(urlString), @"<(script|style)\b.*?</\1\s*>|<[^>]*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            // The text wraps at the number of characters that fit the control's width.
            int intColumns;
            using (Bitmap oMeasure = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(oMeasure))
            {
                intColumns = Math.Max(1, (int)(Size.Width / (g.MeasureString(new string('x', 100), oFont, PointF.Empty, StringFormat.GenericTypographic).Width / 100)));
            }
            List<string> oLines = new List<string>();
            foreach (string sSourceLine in WebUtility.HtmlDecode(sText).Split('\n'))
            {
                string sLine = Regex.Replace(sSourceLine, @"\s+", " ").Trim();
                if (sLine.Length == 0)
                    continue;
                for (int intStart = 0; intStart < sLine.Length; intStart += intColumns)
                {
                    oLines.Add(sLine.Substring(intStart, Math.Min(intColumns, sLine.Length - intStart)));
                }
            }

            Document = new HtmlDocument(new HtmlElement(this, oLines));
            ReadyState = WebBrowserReadyState.Complete;
            if (DocumentCompleted != null)
                DocumentCompleted(this, new WebBrowserDocumentCompletedEventArgs(new Uri(urlString)));
        }

        /// <summary>
        /// Paints the part of the page that the control shows, at the control's size, into the top
        /// left of the bitmap.
        /// </summary>
        public void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds)
        {
            HtmlElement oBody = Document.Body;
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.FillRectangle(Brushes.White, targetBounds);
                g.SetClip(new Rectangle(targetBounds.Location, Size));
                for (int intLine = oBody.ScrollTop / LineHeight; intLine < oBody.Lines.Count && intLine * LineHeight < oBody.ScrollTop + Size.Height; intLine++)
                {
                    g.DrawString(oBody.Lines[intLine], oFont, Brushes.Black, targetBounds.X, targetBounds.Y + intLine * LineHeight - oBody.ScrollTop, StringFormat.GenericTypographic);
                }
            }
        }

        public class HtmlDocument
        {
            public HtmlElement Body { get; private set; }

            public HtmlDocument(HtmlElement body)
            {
                Body = body;
            }
        }

        public class HtmlElement
        {
            private WebBrowser oBrowser;
            private int intScrollTop;
            internal List<string> Lines;

            public HtmlElement(WebBrowser browser, List<string> lines)
            {
                oBrowser = browser;
                Lines = lines;
            }

            /// <summary>
            /// The control's visible area.
            /// </summary>
            public Rectangle ClientRectangle
            {
                get { return new Rectangle(Point.Empty, oBrowser.Size); }
            }

            /// <summary>
            /// The whole page: its lines, and never less than the control's height.
            /// </summary>
            public Rectangle ScrollRectangle
            {
                get { return new Rectangle(0, 0, oBrowser.Size.Width, Math.Max(Lines.Count * LineHeight, oBrowser.Size.Height)); }
            }

            /// <summary>
            /// As in a browser, the page scrolls no further than its last screen.
            /// </summary>
            public int ScrollTop
            {
                get { return intScrollTop; }
                set { intScrollTop = Math.Max(0, Math.Min(value, ScrollRectangle.Height - oBrowser.Size.Height)); }
            }
        }
    }
}
