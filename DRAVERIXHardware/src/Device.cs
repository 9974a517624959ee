using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRAVERIX.Hardware
{
    /// <summary>
    /// Represents an embedded platform attached to USB interface.
    /// </summary>
    public class Device : IDisposable
    {
        /// <summary>
        /// Defines boot commands codes.
        /// </summary>
        /// <remarks>
        /// Must be between 32 and 223
        /// </remarks>
        private enum BootCommands
        {            
            /// <summary>
            /// Boot command codes sit in 32..223, above the system range, so the two sets do not
            /// overlap.
            /// </summary>
            RunBoot = 32,
            RunUser = 33,
            GetBootInfo = 34,
            ReadFlash = 35,
            WriteFlash = 36,
            EraseFlash = 37,
            ResetCipher = 38,
        }
        
        /// <summary>
        /// Defines system commands codes.
        /// </summary>
        /// <remarks>
        /// Must be below 32.
        /// </remarks>
        private enum SystemCommands
        {            
            /// <summary>
            /// System codes must stay below 32. They are sent with the system flag set.
            /// </summary>
            GetSystemInfo = 1,
            GetHardwarePlatform = 2,
            GetStatistics = 3,
            ResetStatistics = 4,
        }

        /// <summary>
        /// Gets the maximum message size (8KiB) a device can accept.
        /// </summary>
        /// <remarks>
        /// The value might change if service will allow more data to be streamed.
        /// </remarks>
        public const int MaximumMessageSize = 8192;

        /// <summary>
        /// Member variable for Connected property
        /// </summary>
        private bool connected;                

        /// <summary>
        /// Member variable for ConnectedTime property
        /// </summary>
        private DateTime connectedTime;        
        
        /// <summary>
        /// Holds a reference to a message being received
        /// </summary>
        private UsbMessage receivingMesssage;

        /// <summary>
        /// Holds the length of the current received data
        /// </summary>
        private int receivingMessageDataLen;

        /// <summary>
        /// Holds a list of message listeners.
        /// </summary>
        private List<UsbMessageListener> listeners;        

        /// <summary>
        /// Initializes a new instance of the Device class.
        /// </summary>
        /// <param name="attributes">The paths that the device can be found at.</param>
        /// <param name="mode">The mode the device is currently running in.</param>
        /// <remarks>
        /// The device is discovered while running in the specified mode.
        /// This is the mode the device is expected to run in and it can be switched to later on.
        /// </remarks>
        public Device(HidAttributes attributes, DeviceMode mode)
        {            
            Attributes = attributes;
            Mode = mode;

            // The handle keeps the path apart from this object, so it outlives disposal of the
            // Device.
            Handle = new DeviceHandle();
            Handle.Path = attributes.Path;            

            Port = new HidPort(attributes.Path);
            // Reports can arrive as soon as the port connects. They are put back together in
            // ProcessReport.
            Port.ReportReceived += new HidReportEventHandler(Port_ReportReceived);
            
            Info = new DeviceInfo();
            // BootInfo stays empty, with Sectors null, until a boot-mode Connect reads it.
            BootInfo = new BootInfo();
            
            listeners = new List<UsbMessageListener>();
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the device is reclaimed by garbage collection.
        /// </summary>
        ~Device()
        {            
            // The port is managed and finalized on its own, so the finalizer releases nothing here.
            Dispose(false);            
        }

        /// <summary>
        /// Gets a value indicating whether the device has been disposed.
        /// </summary>
        public bool Disposed
        {
            get;
            private set;
        }                

        /// <summary>
        /// Gets the device mode.
        /// </summary>
        public DeviceMode Mode
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the device is connected.
        /// </summary>
        public bool Connected
        {
            get
            {
                return connected;
            }
            private set
            {
                if (connected != value)
                {
                    connected = value;
                    OnConnectedChanged();
                }
            }
        }

        /// <summary>
        /// Gets the device attributes.
        /// </summary>
        public HidAttributes Attributes
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device handle.
        /// </summary>
        public DeviceHandle Handle
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the HID port used to communicate with the device.
        /// </summary>
        protected HidPort Port
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the information about the device.
        /// </summary>        
        public DeviceInfo Info
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the boot-time information of the device.
        /// </summary>
        public BootInfo BootInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the the connection time of the device.
        /// </summary>
        public DateTime DiscoverTime
        {
            get;
            set;
        }

        /// <summary>
        /// Represents a method that handles device messages.
        /// </summary>
        public event DeviceMessageEventHandler MessageReceived;

        /// <summary>
        /// Represents a method that handles device events.
        /// </summary>
        public event EventHandler ConnectedChanged;

        /// <summary>
        /// Gets the device path.
        /// </summary>
        public string Path
        {
            get
            {
                return Handle.Path;
            }
        }

        /// <summary>
        /// Gets or sets the ordinal of the device.
        /// </summary>
        public int Index
        {
            get
            {
                return Handle.Index;
            }

            set
            {
                Handle.Index = value;
            }
        }
        
        /// <summary>
        /// Releases the unmanaged resources used by the device and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources; false to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed && disposing)
            {                
                // Disconnect runs before the port is released, so ConnectedChanged can still fire
                // while Port is valid.
                Disconnect();
                if (Port != null)
                {
                    Port.Dispose();
                    Port = null;
                }
                Disposed = true;
            }
        }

        /// <summary>
        /// Releases all resources used by the device.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets the time elapsed since the device connected.
        /// </summary>
        public TimeSpan ConnectedTime
        {
            get
            {
                if (connected)
                {
                    return DateTime.Now.Subtract(connectedTime);
                }
                return TimeSpan.Zero;
            }
        }
        
        /// <summary>
        /// Opens the connection to the device.
        /// </summary>
        /// <returns>true if a connection to the device has been established; otherwise, false.</returns>
        public bool Connect()
        {                        
            if (!connected)
            {                
                if (Port != null)
                {
                    // The port must be open before ReadInfo, because ReadInfo waits on replies
                    // that arrive through the port.
                    Port.Connect();
                    
                    // ReadInfo returns null when there is no reply or a short one. Connected then
                    // stays false and Info goes back to its default, but the port is left open.
                    Info = ReadInfo();
                    if (Info != null)
                    {
                        // Read boot information if in boot mode
                        if (Mode == DeviceMode.Boot)
                        {
                            // Runs before Connected is set, so a failed boot read throws and
                            // leaves the device not connected.
                            BootInfo = ReadBootInfo();                            
                        }

                        // Establish connection 
                        connectedTime = DateTime.Now;
                        // Goes through the property setter so ConnectedChanged is raised only on a
                        // real change.
                        Connected = true;
                    }
                    else
                    {
                        Info = new DeviceInfo();
                        Connected = false;
                    }
                }
            }
            return Connected;
        }

        /// <summary>
        /// Closes the connection to the device.
        /// </summary>
        public void Disconnect()
        {            
            if (Port != null)
            {
                Port.Disconnect();
            }
            Connected = false;
        }



        /// <summary>
        /// Attaches the specified message listener to the device.
        /// </summary>
        /// <param name="listener">The UsbMessageListener to attach.</param>
        protected void RegisterListener(UsbMessageListener listener)
        {
            lock (listeners)
            {
                listeners.Add(listener);
            }
        }

        /// <summary>
        /// Detaches the specified message listener from the device.
        /// </summary>
        /// <param name="listener">The UsbMessageListener to detach.</param>
        protected void RemoveListener(UsbMessageListener listener)
        {
            lock (listeners)
            {
                listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Process the specified message with all message listeners.
        /// </summary>
        /// <param name="message"></param>
        protected void ProcessListeners(UsbMessage message)
        {
            // Listeners run on the report thread while the lock is held, so Register and Remove
            // wait until processing ends.
            lock (listeners)
            {
                foreach (UsbMessageListener listener in listeners)
                {
                    listener.Process(new UsbMessage[] { message });
                }
            }
        }

        #region Communication
        
        /// <summary>
        /// Runs on the port's receive thread. The reports of one message must arrive in order, one
        /// message at a time.
        /// </summary>
        private void Port_ReportReceived(object sender, HidReportEventArgs e)
        {
            foreach (HidReport report in e.Reports)
            {
                ProcessReport(report);
            }
        }

        /// <summary>
        /// Process the specified report.
        /// </summary>
        /// <param name="report"></param>
        private void ProcessReport(HidReport report)
        {
            // Only one message can be assembled at a time; a report whose routing does not match
            // starts a new message.
            if (receivingMesssage != null)
            {
                ContinueReceivingMessage(report);
            }
            else
            {                
                StartReceivingMessage(report);
            }
        }

        /// <summary>
        /// Starts receiving a new message
        /// </summary>
        /// <param name="report"></param>
        private void StartReceivingMessage(HidReport report)
        {
            // First-report layout: routing at 1-2, flags at 4 (bit 7 marks a system message),
            // command at 5-8, length at 9-10, data from 11.
            receivingMesssage = new UsbMessage();
            receivingMessageDataLen = 0;

            receivingMesssage.Timestamp = report.Timestamp;

            // Read routing
            receivingMesssage.Routing = BitConverter.ToInt16(report.Data, 1);

            // Read command code
            receivingMesssage.Command = BitConverter.ToInt32(report.Data, 5);

            // Read system flag
            receivingMesssage.IsSystem = (report.Data[4] & 0x80) != 0;            

            // Read length
            ushort len = BitConverter.ToUInt16(report.Data, 9);
            // A length of MaximumMessageSize or more drops the message and ignores the report.
            if (len < MaximumMessageSize)
            {
                if (len > 0)
                {
                    // Read data
                    receivingMesssage.Data = new byte[len];                    
                    int dataLen = len;
                    // Only report.Size - 11 bytes fit after the header; the rest comes in later
                    // reports.
                    if (dataLen > report.Size - 11)
                    {
                        dataLen = report.Size - 11;
                    }
                    Array.Copy(report.Data, 11, receivingMesssage.Data, 0, dataLen);
                    receivingMessageDataLen += dataLen;
                }
            }
            else
            {
                // Invalid message size
                receivingMesssage = null;
                receivingMessageDataLen = 0;
            }

            // Complete received message if all data is read
            if (receivingMesssage != null && receivingMessageDataLen >= receivingMesssage.Size)
            {
                CompletedReceivingMessage();
            }
        }

        /// <summary>
        /// Process the next report in the current message
        /// </summary>
        /// <param name="report"></param>
        private void ContinueReceivingMessage(HidReport report)
        {
            // Read routing
            short routing = BitConverter.ToInt16(report.Data, 1);
            // Follow-on reports carry only routing and sequence, and data starts at 5. The
            // sequence byte is not checked.
            if (receivingMesssage.Routing == routing)
            {       
                // Read data
                int dataLen = receivingMesssage.Size - receivingMessageDataLen;
                if (dataLen > report.Size - 5)
                {
                    dataLen = report.Size - 5;
                }
                if (dataLen > 0)
                {
                    // dataLen is capped at the bytes still missing, so any padding in the last
                    // report is not copied.
                    Array.Copy(report.Data, 5, receivingMesssage.Data, receivingMessageDataLen, dataLen);
                    receivingMessageDataLen += dataLen;
                }

                // Complete received message if all data is read
                if (receivingMessageDataLen >= receivingMesssage.Size)
                {
                    CompletedReceivingMessage();
                }
            }
            else
            {
                // Process as a new message frame
                StartReceivingMessage(report);
            }
        }

        /// <summary>
        /// Process the completed messasge.
        /// </summary>
        private void CompletedReceivingMessage()
        {
            try
            {
                // Every message reaches the listeners, but only non-system ones raise
                // MessageReceived.
                ProcessListeners(receivingMesssage);
                if (!receivingMesssage.IsSystem)
                {
                    OnMessageReceived(receivingMesssage);
                }
            }
            finally
            {
                // Reset in finally, so an exception from a handler cannot leave a half-built
                // message that would swallow the next report.
                receivingMesssage = null;
                receivingMessageDataLen = 0;
            }
        }

        

        /// <summary>
        /// Raises the MessageReceived event.
        /// </summary>
        /// <param name="message">The received message.</param>
        protected virtual void OnMessageReceived(UsbMessage message)
        {
            DeviceMessageEventHandler handler = MessageReceived;
            if (handler != null)
            {
                handler(this, new DeviceMessageEventArgs(Handle, new UsbMessage[] { message }));
            }
        }

        /// <summary>
        /// Raises the ConnectedChanged event.
        /// </summary>
        protected virtual void OnConnectedChanged()
        {
            EventHandler handler = ConnectedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Send the specified message to the device.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <remarks>
        /// The message is send asynchronously. This method returns after the message is queued.
        /// </remarks>
        public void Send(UsbMessage message)
        {
            // The limit is the device-reported size. Before ReadInfo succeeds, the default of 16
            // bytes applies.
            if (message.Size <= Info.MaxMessageSize)
            {
                int reportSize = Port.WriteSize;                                
                List<HidReport> reports = new List<HidReport>();
                
                // Frame first report
                HidReport report = new HidReport(reportSize);

                // Set routing
                BitConverter.GetBytes(message.Routing).CopyTo(report.Data, 1);
                // Byte 3 is 0 in the first report. Follow-on reports use it as a sequence counter
                // from 1.
                report.Data[3] = 0;     // Padded Routing on 32-bit boundary
                
                // Encode system flag
                report.Data[4] = message.IsSystem ? (byte)0x80 : (byte)0x00;

                // Set command code
                BitConverter.GetBytes(message.Command).CopyTo(report.Data, 5);

                // Set message size
                BitConverter.GetBytes((ushort)message.Size).CopyTo(report.Data, 9);

                reports.Add(report);

                // Set first message data
                if (message.Size > 0)
                {
                    int dataLen = message.Size;
                    if (dataLen > reportSize - 11)
                    {
                        // Example: 64-byte reports carry 53 data bytes in the first report and 59
                        // in each follow-on one.
                        dataLen = reportSize - 11;
                    }
                    Buffer.BlockCopy(message.Data, 0, report.Data, 11, dataLen);

                    // Frame remaining reports
                    if (message.Size > dataLen)
                    {
                        int remainingCount = message.Size - dataLen;
                        int remaining = 0;
                        // The byte sequence wraps after 255 follow-on reports.
                        byte sequenceCount = 0x01;
                        while (remaining < remainingCount)
                        {
                            // Frame a report
                            dataLen = remainingCount - remaining;
                            if (dataLen > reportSize - 5)
                            {
                                dataLen = reportSize - 5;
                            }

                            report = new HidReport(reportSize);
                            BitConverter.GetBytes(message.Routing).CopyTo(report.Data, 1);

                            report.Data[3] = sequenceCount++;       // Sequence 
                            report.Data[4] = 0;

                            // The source offset assumes the first report was full, which holds
                            // whenever follow-on reports exist.
                            Buffer.BlockCopy(message.Data, reportSize - 11 + remaining, report.Data, 5, dataLen);
                            reports.Add(report);

                            remaining += dataLen;
                        }
                    }
                }                

                // All reports are queued in one call so that reports of different messages do not
                // mix.
                Port.Write(reports.ToArray());
            }
            else
            {
                throw new ArgumentException(string.Format("The message data size exceeds the device's maximum allowed size of '{0}'", Info.MaxMessageSize));
            }
        }        

        /// <summary>
        /// Reads the manufacturer name from the device.
        /// </summary>
        /// <returns></returns>
        public string ReadManufacturerName()
        {
            return Hid.GetManufacturerString(Path);
        }

        /// <summary>
        /// Reads the product string from the device.
        /// </summary>
        /// <returns></returns>
        public string ReadProductName()
        {
            return Hid.GetProductString(Path);
        }

        /// <summary>
        /// Reads the serial number from the device.
        /// </summary>
        /// <returns></returns>
        public string ReadSerialNumber()
        {
            return Hid.GetSerialNumber(Path);
        }

        /// <summary>
        /// Gets the transmit report size used to for receiving data from the device.
        /// </summary>
        /// <returns>The transmit report size in bytes.</returns>
        public int GetTransmitReportSize()
        {
            return Port.ReadSize;
        }

        /// <summary>
        /// Gets the receive report size used to for sending data to the device.
        /// </summary>
        /// <returns></returns>
        public int GetReceiveReportSize()
        {
            return Port.WriteSize;
        }
        
        /// <summary>
        /// Sends the request message and waits for a response.
        /// </summary>
        /// <param name="request">The request to send.</param>
        /// <param name="command">Specifies the response command code to wait for.</param>
        /// <param name="timeout">Specifies the waiting timeout, in milliseconds.</param>
        /// <returns></returns>
        public UsbMessage Transfer(UsbMessage request, int command, int timeout)
        {
            // The listener is registered before sending so that a fast reply is not missed.
            UsbMessageListener listener = new UsbMessageListener(ListenerWaitType.One, command);                        
            try
            {
                RegisterListener(listener);
                Send(request);                               
                // Returns null on timeout. Callers treat null as no response.
                return listener.WaitOne(timeout);
            }
            finally
            {
                // Removed even on timeout, so a late reply does not reach a stale listener.
                RemoveListener(listener);
            }
        }

        /// <summary>
        /// Sends the specified messages and waits for the response of all of the requests.
        /// </summary>
        /// <param name="requests">The requests to send.</param>
        /// <param name="routes">A list of routes to wait for.</param>
        /// <param name="command">Specifies the response command code to wait for.</param>
        /// <param name="timeout">Specifies the waiting timeout, in milliseconds.</param>
        /// <returns>A list of the received messages, in the same order as the routes.</returns>
        public UsbMessage[] Transfer(UsbMessage[] requests, short[] routes, int command, int timeout)
        {
            UsbMessageListener listener = new UsbMessageListener(ListenerWaitType.All);
            // Each route is matched with the same response command.
            foreach (short route in routes )
            {
                listener.AddFilter(route, command);                
            }            
            try
            {                
                RegisterListener(listener);
                foreach ( UsbMessage request in requests )
                {
                    Send(request);                
                }
                return listener.WaitAll(timeout);
            }
            finally
            {
                RemoveListener(listener);
            }
        }        

        private BootInfo ReadBootInfo()
        {
            UsbMessage retrieve = new UsbMessage((int)BootCommands.GetBootInfo);
            retrieve.Routing = UsbMessage.NewRouting();                                 
            // Boot replies reuse the request command code. The 1000 ms wait is per request.
            UsbMessage loadInfo = Transfer(retrieve, retrieve.Command, 1000);
            if (loadInfo != null)
            {
                return BootInfo.FromBinary(loadInfo.Data);
            }
            throw new DeviceIOException("ReadBootInfo - No device response");
        }

        public DeviceInfo ReadInfo()
        {            
            UsbMessage retreive = new UsbMessage((int)SystemCommands.GetSystemInfo);
            retreive.Routing = UsbMessage.NewRouting();
            retreive.IsSystem = true;
            UsbMessage info = Transfer(retreive, retreive.Command, 800);
            // Data[0] is the info length the device reports. Both it and the message must cover
            // the 12 bytes read here.
            if (info != null && info.Size >= 12 && info.Data[0] >= 12)
            {
                DeviceInfo deviceInfo = new DeviceInfo();
                deviceInfo.StatisticsEnabled = (info.Data[1] & 0x80) != 0;            
                // Read as a signed 16-bit value, so values above 32767 come out negative.
                deviceInfo.MaxMessageSize = BitConverter.ToInt16(info.Data, 4);
                deviceInfo.ReceiveQueueSize = info.Data[6];
                deviceInfo.TransmitQueueSize = info.Data[7];
                // Version parts are stored in reverse order: byte 11 is the major and byte 8 the
                // revision.
                deviceInfo.Version = new Version(info.Data[11], info.Data[10], info.Data[9], info.Data[8]);                
                // Costs one more round trip to the device, plus three HID string reads below.
                deviceInfo.Platform = ReadHardwarePlatform();
                deviceInfo.Manufacturer = ReadManufacturerName();
                deviceInfo.Product = ReadProductName();
                deviceInfo.SerialNumber = ReadSerialNumber();                
                return deviceInfo;
            }            
            return null;
        }

        /// <summary>
        /// Reads the platform name  from the device.
        /// </summary>
        /// <returns></returns>
        private string ReadHardwarePlatform()
        {            
            UsbMessage retreive = new UsbMessage((int)SystemCommands.GetHardwarePlatform);
            retreive.Routing = UsbMessage.NewRouting();
            retreive.IsSystem = true;            
            UsbMessage platform = Transfer(retreive, retreive.Command, 1000);
            // Any size other than 16 gives an empty platform name.
            if (platform != null && platform.Size == 16)
            {
                string reply = Encoding.ASCII.GetString(platform.Data);

                // Remove trailing nulls
                if (!string.IsNullOrEmpty(reply))
                {
                    // The name is padded with NULs up to 16 bytes.
                    reply = reply.Trim('\0');
                }
                return reply;
            }
            return "";
        }

        /// <summary>
        /// Reads statistics reported by the device.
        /// </summary>
        /// <returns>A DeviceStats object if the device responds with a valid response; otherwise, null.</returns>
        public DeviceStats ReadStats()
        {
            UsbMessage get = new UsbMessage((int)SystemCommands.GetStatistics);
            get.Routing = UsbMessage.NewRouting();
            get.IsSystem = true;            
            UsbMessage stats = Transfer(get, get.Command, 1000);
            if (stats != null && stats.Size >= DeviceStats.MinimumSize)
            {
                return DeviceStats.FromBinary(stats.Data);
            }
            return null;
        }

        /// <summary>
        /// Resets statistics reported by the device.
        /// </summary>
        public void ResetStats()
        {
            UsbMessage reset = new UsbMessage((int)SystemCommands.ResetStatistics);
            reset.Routing = UsbMessage.NewRouting();
            reset.IsSystem = true;   
            // The reply is not checked. A timeout goes unreported.
            Transfer(reset, reset.Command, 1000);            
        }                

        /// <summary>
        /// Sets the application mode running on the device.
        /// </summary>
        /// <param name="mode">The mode to set.</param>
        /// <remarks>
        /// This method make the device go through the startup sequence again, so it can end up running a different application.
        /// </remarks>
        public void SetMode(DeviceMode mode)
        {
            // Compares with the mode given at construction. Mode is never updated here, so a
            // second switch request is sent again.
            if (mode != Mode)
            {
                switch (mode)
                {
                    case DeviceMode.Normal:
                        RunUserApplication();
                        break;
                    case DeviceMode.Boot:
                        RunBootApplication();
                        break;
                }
            }
        }

        private void RunBootApplication()
        {
            UsbMessage request = new UsbMessage((int)BootCommands.RunBoot);
            request.Routing = UsbMessage.NewRouting();                
            // Sent without waiting, because the device restarts into boot and may drop off the bus
            // before replying.
            Send(request);
        }

        private void RunUserApplication()
        {
            UsbMessage request = new UsbMessage((int)BootCommands.RunUser);
            request.Routing = UsbMessage.NewRouting();
            UsbMessage response = Transfer(request, request.Command, 1000);
            // A one-byte reply of 1 means the boot code refused to jump. No reply counts as
            // success because the device re-enumerates.
            if (response != null && response.Size == 1 && response.Data[0] == 1)
            {
                // Received NAK 1 means that the controller did not jump to the new application
                throw new Exception("Failed to run application. Invalid device firmware detected.");
            }
            // No response is OK due to device disconnect in boot time
        }
        
        /// <summary>
        /// Clears the flash cipher chain so it would be decoded starting with an IV value.
        /// </summary>
        public void ResetCipher()
        {
            UsbMessage request = new UsbMessage((int)BootCommands.ResetCipher);
            request.Routing = UsbMessage.NewRouting();
            UsbMessage response = Transfer(request, request.Command, 1000);
            if (response != null)
            {
                if (response.Size == 1)
                {                
                    // Only 0 counts as an ACK; any other byte is a NAK code.
                    if (response.Data[0] != 0)
                    {
                        throw new DeviceIOException(string.Format("ResetCipher - Device response was NAK of '0x{0:X2}'", response.Data[0]));
                    }
                }
                else
                {
                    throw new DeviceIOException(string.Format("ResetCipher - Invalid device response size"));
                }                
            }
            else
            {
                throw new DeviceIOException("ResetCipher - No device response");
            }
        }        

        /// <summary>
        /// Erases a range of flash memory sectors.
        /// </summary>
        /// <param name="startSector">The number of the first sector to erase.</param>
        /// <param name="endSector">The number of the last sector to erase.</param>
        public void EraseFlash(int startSector, int endSector)
        {            
            UsbMessage request = new UsbMessage((int)BootCommands.EraseFlash);
            request.Routing = UsbMessage.NewRouting();
            // Payload is two little-endian Int32 values: the first and last sector numbers.
            request.Data = new byte[8];                    
            BitConverter.GetBytes(startSector).CopyTo(request.Data, 0);
            BitConverter.GetBytes(endSector).CopyTo(request.Data, 4);
            UsbMessage response = Transfer(request, request.Command, 1000);
            if (response != null)
            {
                // The reply must be exactly one status byte.
                if (response.Data != null && response.Data.Length == 1)
                {
                    byte nak = response.Data[0];
                    if (nak != 0)
                    {
                        throw new DeviceIOException(string.Format("EraseFlash - NAK '0x{0:X2}'", response.Data[0]));                                
                    }
                    // ACK (0) means that erasing has completed successfully
                }
                else
                {
                    throw new DeviceIOException(string.Format("EraseFlash - Invalid response size"));
                }
            }
            else
            {
                throw new DeviceIOException("EraseFlash - No device response");
            }
        }

        /// <summary>
        /// Writes data to flash memory.
        /// </summary>
        /// <param name="address">The address within flash memory to write the data in.</param>
        /// <param name="data">The data to write.</param>
        /// <remarks>
        /// The flash sectors may need to be erased before writing in order to write the new data correctly.
        /// </remarks>
        public void WriteFlash(int address, byte[] data)
        {            
            UsbMessage request = new UsbMessage((int)BootCommands.WriteFlash);
            request.Routing = UsbMessage.NewRouting();
            // Payload is the target address followed by the data; the total must stay within
            // MaxMessageSize or Send throws.
            request.Data = new byte[data.Length + 4];            
            BitConverter.GetBytes(address).CopyTo(request.Data, 0);            
            Buffer.BlockCopy(data, 0, request.Data, 4, data.Length);
            UsbMessage response = Transfer(request, request.Command, 1000);
            if (response != null)
            {
                if (response.Data != null && response.Data.Length == 1)
                {
                    byte nak = response.Data[0];
                    if (nak != 0)
                    {
                        throw new DeviceIOException(string.Format("WriteFlash - NAK '0x{0:X2}'", response.Data[0]));                                
                    }
                    // ACK (0) means that writing has completed successfully
                }
                else
                {
                    throw new DeviceIOException(string.Format("WriteFlash - Invalid response size"));
                }
            }
            else
            {
                throw new DeviceIOException("WriteFlash - No device response");
            }
        }

        /// <summary>
        /// Reads data from flash memory.
        /// </summary>
        /// <param name="address">The address within flash memory to read data from.</param>
        /// <param name="len">The length of data to read.</param>
        /// <returns>The read data.</returns>        
        public byte[] ReadFlash(int address, int len)
        {           
            UsbMessage request = new UsbMessage((int)BootCommands.ReadFlash);
            request.Routing = UsbMessage.NewRouting();
            // Payload is the address and the length, two little-endian Int32 values.
            request.Data = new byte[8];
            BitConverter.GetBytes(address).CopyTo(request.Data, 0);
            BitConverter.GetBytes(len).CopyTo(request.Data, 4);
            UsbMessage response = Transfer(request, request.Command, 1000);
            if (response != null)
            {
                // The reply is the data read; a single byte instead is a NAK code.
                if (response.Data != null && response.Data.Length == len)
                {
                    return response.Data;
                }
                else if (response.Data != null && response.Data.Length == 1)
                {
                    throw new DeviceIOException(string.Format("ReadFlash - NAK '0x{0:X2}'", response.Data[0]));
                }
                else
                {
                    throw new DeviceIOException(string.Format("ReadFlash - Invalid response size"));
                }
            }
            else
            {
                throw new DeviceIOException("ReadFlash - No device response");
            }
        }
        #endregion
    }
}
