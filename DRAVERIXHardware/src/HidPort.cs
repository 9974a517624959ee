/*
 * Wraps one HID device path with a reader and a writer opened on it, and connects and disconnects
 * both together. The port raises the reader's reports again from its own ReportReceived event,
 * with itself as the sender. Disposing disconnects both and releases them; afterwards the sizes
 * read 0 and writes do nothing.
 */
using System;
using Microsoft.Win32.SafeHandles;
using DRAVERIX.Hardware.Win32;

namespace DRAVERIX.Hardware
{
    public sealed class HidPort : IDisposable
    {
        private bool disposed = false;
        private HidReader reader = null;
        private HidWriter writer = null;

        public HidPort(string path)
        {
            Path = path;
            reader = new HidReader(path);
            reader.ReportReceived += new HidReportEventHandler(reader_ReportReceived);
            writer = new HidWriter(path);
        }
        /// <summary>
        /// The finalizer only marks the port disposed; the reader and writer are released only
        /// through Dispose().
        /// </summary>
        ~HidPort()
        {
            Dispose(false);
        }

        public string Path { get; private set; }

        public int ReadSize
        {
            get
            {
                return (reader != null ? reader.ReportSize : 0);
            }
        }

        public int WriteSize
        {
            get
            {
                return (writer != null ? writer.ReportSize : 0);
            }
        }

        public event HidReportEventHandler ReportReceived;

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. With disposing true, the port
        /// disconnects before disposing the reader and writer, so neither is released while still
        /// connected.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Disconnect();

                    if (reader != null)
                    {
                        reader.Dispose();
                        reader = null;
                    }

                    if (writer != null)
                    {
                        writer.Dispose();
                        writer = null;
                    }
                }

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Connect()
        {
            // The reader connects before the writer; after Dispose both are null and this does
            // nothing.
            if (reader != null) { reader.Connect(); }
            if (writer != null) { writer.Connect(); }
        }

        public void Disconnect()
        {
            if (reader != null) { reader.Disconnect(); }
            if (writer != null) { writer.Disconnect(); }
        }

        void OnReportReceived(HidReportEventArgs e)
        {
            // The handler is copied to a local so that an unsubscribe between the null check and
            // the call cannot leave a null delegate.
            HidReportEventHandler report = ReportReceived;
            if (report != null)
            {
                report(this, e);
            }
        }

        void reader_ReportReceived(object sender, HidReportEventArgs e)
        {
            OnReportReceived(e);
        }

        public void Write(HidReport report)
        {
            if (writer != null)
            {
                writer.Write(report);
            }
        }

        public void Write(HidReport[] reports)
        {
            if (writer != null)
            {
                writer.Write(reports);
            }
        }
    }
}
