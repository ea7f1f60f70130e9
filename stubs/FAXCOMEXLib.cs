// Stand-in for FAXCOMEXLib, the COM library of the Windows Fax Service, which exists only on
// Windows and drives a fax modem. It holds only what Program calls. Instead of dialling, a
// submitted fax is queued where a person can see it: the file named by Body is copied into
// <temp directory>/<server name>/, one file per recipient's number.
using System;
using System.Collections.Generic;
using System.IO;

namespace FAXCOMEXLib
{
    public enum FAX_RECEIPT_TYPE_ENUM
    {
        frtNONE = 0
    }

    public enum FAX_COVERPAGE_TYPE_ENUM
    {
        fcpNONE = 0
    }

    public enum FAX_SCHEDULE_TYPE_ENUM
    {
        fstNOW = 0
    }

    public interface FaxServer
    {
        void Connect(string bstrServerName);
        void Disconnect();
    }

    public interface FaxDocument
    {
        string Body { get; set; }
        FaxRecipients Recipients { get; }
        FAX_RECEIPT_TYPE_ENUM ReceiptType { get; set; }
        FAX_COVERPAGE_TYPE_ENUM CoverPageType { get; set; }
        FAX_SCHEDULE_TYPE_ENUM ScheduleType { get; set; }
        void ConnectedSubmit(FaxServer pFaxServer);
    }

    /// <summary>
    /// The numbers a document is sent to.
    /// </summary>
    public class FaxRecipients
    {
        internal List<string> Numbers = new List<string>();

        public void Add(string bstrFaxNumber, string bstrRecipientName)
        {
            Numbers.Add(bstrFaxNumber);
        }
    }

    public class FaxServerClass : FaxServer
    {
        /// <summary>
        /// The name given to Connect, or null while not connected.
        /// </summary>
        internal string ServerName;

        public void Connect(string bstrServerName)
        {
            ServerName = bstrServerName;
        }

        public void Disconnect()
        {
            ServerName = null;
        }
    }

    public class FaxDocumentClass : FaxDocument
    {
        private FaxRecipients oRecipients = new FaxRecipients();

        public string Body { get; set; }
        public FaxRecipients Recipients { get { return oRecipients; } }
        public FAX_RECEIPT_TYPE_ENUM ReceiptType { get; set; }
        public FAX_COVERPAGE_TYPE_ENUM CoverPageType { get; set; }
        public FAX_SCHEDULE_TYPE_ENUM ScheduleType { get; set; }

        /// <summary>
        /// Queues the document on a connected server: a copy of Body for each recipient's number.
        /// </summary>
        public void ConnectedSubmit(FaxServer pFaxServer)
        {
            FaxServerClass oServer = pFaxServer as FaxServerClass;
            if (oServer == null || oServer.ServerName == null)
                throw new InvalidOperationException("The fax server is not connected.");

            string sQueueFolder = Path.Combine(Path.GetTempPath(), oServer.ServerName);
            Directory.CreateDirectory(sQueueFolder);
            foreach (string sNumber in oRecipients.Numbers)
            {
                File.Copy(Body, Path.Combine(sQueueFolder, sNumber + Path.GetExtension(Body)), true);
            }
        }
    }
}
