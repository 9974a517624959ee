/*
 * Drives one kind of HID-attached device through request and reply messages on top of the Device
 * base class. When the connection comes up it reads a hardware information block, and it drops the
 * connection unless that block's compatibility value matches. HardwareInfo then supplies the block
 * count that the parameterless Erase walks. Read, ReadECU, Write and Erase split their work into
 * requests that fit the device's message size and give each request a fresh routing value. They
 * send the requests through Transfer and pair the replies back by routing. Validate reads memory
 * back through Read and compares it byte for byte, while incoming status messages update a private
 * status snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DRAVERIX.Hardware
{
    internal sealed class DRAVERIXDevice : Device
    {
        /// <summary>
        /// HardwareInfo.Compatibility must equal this value at connect time, otherwise
        /// OnConnectedChanged disconnects.
        /// </summary>
        public const int CompatibilityVersionSupported = 0;
        /// <summary>
        /// Replaced on every connect by ReadHardwareInfo, so it is null after a failed read; a
        /// disconnect leaves the last value in place.
        /// </summary>
        public HardwareInfo HardwareInfo { get; private set; }

        /// <summary>
        /// Updated only by OnMessageReceived from status messages and handed out through GetStatus.
        /// </summary>
        private DeviceStatus status;

        public DRAVERIXDevice(HidAttributes attributes)
            : base(attributes, DeviceMode.Normal)
        {
            HardwareInfo = new HardwareInfo();
            status = new DeviceStatus();
        }

        protected override void OnConnectedChanged()
        {
            if (Connected)
            {
                // if the device when connected is not compatible, disconnect
                HardwareInfo = ReadHardwareInfo();
                // A missing or mismatched block disconnects and returns early, so
                // base.OnConnectedChanged is skipped for that connection; the disconnect path
                // always reaches base processing.
                if (HardwareInfo == null || HardwareInfo.Compatibility != CompatibilityVersionSupported)
                {
                    Disconnect();
                    return;
                }
            }

            // continue base processing
            base.OnConnectedChanged();
        }

        public DeviceStatus GetStatus()
        {
            // Callers get what status.Clone returns, not the field that OnMessageReceived keeps
            // updating; the as cast yields null if Clone returns some other type.
            return status.Clone() as DeviceStatus;
        }

        private HardwareInfo ReadHardwareInfo()
        {
            // build a request message to return hardware information
            var request = new UsbMessage((int)DRAVERIXCommand.GetInformation);
            // Every request in this class gets its own routing value, which the batched reads and
            // writes rely on to pair each reply with its request.
            request.Routing = UsbMessage.NewRouting();

            // send the request and get the reply
            var reply = Transfer(request, request.Command, 1000);
            // Only a reply whose size equals HardwareInfo.BinarySize (28) is parsed, so FromBinary
            // gets bytes for all seven fields; no reply or any other size yields null, and the
            // connect handler then disconnects.
            if (reply != null && reply.Size == HardwareInfo.BinarySize)
            {
                // parse the hardware info from the data of the reply
                return HardwareInfo.FromBinary(reply.Data);
            }

            return null;
        }

        protected override void OnMessageReceived(UsbMessage message)
        {
            int command = message.Command;
            // Only the first data byte of a status message is used, and bit 0 decides ECUPower:
            // 0x03 sets it, 0x02 clears it. Empty status messages are ignored, and every message
            // still goes on to the base handler.
            if (command == (int)DRAVERIXCommand.GetStatus && message.Size > 0)
            {
                status.ECUPower = ((message.Data[0] & 0x01) == 0x01);
            }

            base.OnMessageReceived(message);
        }

        /// <summary>
        /// The read payload is eight bytes: the start address at offset 0 and the byte count at
        /// offset 4, each a 32-bit integer in host byte order from BitConverter.
        /// </summary>
        private UsbMessage BuildReadRequest(DRAVERIXCommand cmd, int address, int len)
        {
            var request = new UsbMessage((int)cmd);
            request.Routing = UsbMessage.NewRouting();
            request.Data = new byte[8];
            BitConverter.GetBytes(address).CopyTo(request.Data, 0);
            BitConverter.GetBytes(len).CopyTo(request.Data, 4);
            return request;
        }

        public byte[] Read(int address, int len)
        {
            return Read(DRAVERIXCommand.Read, address, len);
        }

        /// <summary>
        /// Same chunking and reply checks as Read, sent with the ReadECU command instead.
        /// </summary>
        public byte[] ReadECU(int address, int len)
        {
            return Read(DRAVERIXCommand.ReadECU, address, len);
        }

        /// <summary>
        /// Shared reader for both read commands: it loops until len bytes are filled, building each
        /// round's requests from the bytes still missing. A len of 0 returns an empty array without
        /// sending anything.
        /// </summary>
        byte[] Read(DRAVERIXCommand cmd, int address, int len)
        {
            try
            {
                // create the memory and sizes to hold the read bytes
                var memory = new byte[len];
                var total = 0;

                // read memory in maximum-sized blocks
                while (total < len)
                {
                    // send multiple read requests in parallel up to the max parallel per request
                    int parallelRequests = 1;
                    var parallelLengths = new List<int>();
                    var requests = new List<UsbMessage>();
                    // With parallelRequests at 1, each round sends a single request; the sum of
                    // lengths already queued in the round would offset both the remaining count
                    // and the address if more were allowed.
                    for (int parallelI = 0; parallelI < parallelRequests; parallelI++)
                    {
                        // calculate the length for this parallel request
                        int length = len - total - parallelLengths.Sum();
                        if (length > 0)
                        {
                            // ensure the length didn't go over the max; adjust as necessary
                            if (length > Info.MaxMessageSize - 1)
                            {
                                // Each read reply carries one leading byte before the data, so a
                                // block is capped at one less than the maximum message size.
                                // Example: MaxMessageSize 64 and len 100 give a 63-byte read at
                                // address, then a 37-byte read at address + 63.
                                length = Info.MaxMessageSize - 1;
                            }

                            // build the request and store the length
                            var request = BuildReadRequest(cmd, address + total + parallelLengths.Sum(), length);
                            requests.Add(request);
                            parallelLengths.Add(length);
                        }
                    }

                    // if there are requests, send them
                    if (requests.Count > 0)
                    {
                        // send the request(s) and get the reply
                        const int timeout = 1500;
                        // All requests of the round go out together with their routing values;
                        // anything other than exactly one reply per request is treated as no
                        // response.
                        var replies = Transfer(requests.ToArray(), requests.Select(r => r.Routing).ToArray(), requests[0].Command, timeout);
                        if (replies != null && replies.Length == requests.Count)
                        {
                            // process the replies in the order of the requests
                            for (var i = 0; i < requests.Count; i++)
                            {
                                // Replies are paired with requests by routing, not by position, so
                                // their arrival order does not matter; total advances in request
                                // order, which keeps each copy at the right offset in memory.
                                var reply = replies.FirstOrDefault(m => (m.Routing == requests[i].Routing));
                                if (reply != null)
                                {
                                    // a single byte reply is an error code
                                    if (reply.Data != null && reply.Data.Length == 1)
                                    {
                                        // A one-byte reply is a status code instead of data. Every
                                        // value, including 0x00 and codes not listed, ends the
                                        // whole read with a DeviceIOException.
                                        switch(reply.Data[0])
                                        {
                                            case 0x01: throw new DeviceIOException("Device response was read operation not supported");
                                            case 0x02: throw new DeviceIOException("Device response was invalid read address");
                                            case 0x03: throw new DeviceIOException("Device response was invalid read length");
                                            default: throw new DeviceIOException(string.Format("Device response was unknown error '0x{0:X2}'", reply.Data[0]));
                                        }
                                    }
                                    else if (reply.Data.Length == parallelLengths[i] + 1)
                                    {
                                        // copy the block and continue
                                        Array.Copy(reply.Data, 1, memory, total, parallelLengths[i]);
                                        // A data reply must be exactly the requested length plus
                                        // the leading byte, and the copy skips that byte. Example:
                                        // a 63-byte request expects 64 bytes and places
                                        // Data[1..63] at memory[total].
                                        total += parallelLengths[i];
                                    }
                                    else
                                    {
                                        // Any other reply length aborts the whole read; no partial
                                        // memory is returned.
                                        throw new DeviceIOException("Invalid device response length");
                                    }
                                }
                                else
                                {
                                    throw new DeviceIOException("No device response");
                                }
                            }
                        }
                        else
                        {
                            throw new DeviceIOException("No device response");
                        }
                    }
                }

                return memory;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The write payload holds the address at offset 0 and the block length at offset 4,
        /// followed by the block bytes from offset 8. This 8-byte header is why Write caps blocks
        /// at the maximum message size minus 8.
        /// </summary>
        UsbMessage BuildWriteRequest(int address, byte[] data)
        {
            var request = new UsbMessage((int)DRAVERIXCommand.Write);
            request.Routing = UsbMessage.NewRouting();
            request.Data = new byte[8 + data.Length];
            BitConverter.GetBytes(address).CopyTo(request.Data, 0);
            BitConverter.GetBytes(data.Length).CopyTo(request.Data, 4);
            Buffer.BlockCopy(data, 0, request.Data, 8, data.Length);
            return request;
        }

        /// <summary>
        /// Splits data into blocks of at most MaxMessageSize - 8 bytes and sends up to three per
        /// round. Example: 200 bytes with MaxMessageSize 64 send 56, 56 and 56 bytes in the first
        /// round and 32 in the second, at address, +56, +112 and +168. Empty data sends nothing.
        /// </summary>
        public void Write(int address, byte[] data)
        {
            try
            {
                // write memory in maximum-sized blocks
                int total = 0;
                while (total < data.Length)
                {
                    // send multiple write requests in parallel up to the max parallel per request
                    int parallelRequests = 3;
                    var parallelLengths = new List<int>();
                    var requests = new List<UsbMessage>();
                    for (int parallelI = 0; parallelI < parallelRequests; parallelI++)
                    {
                        // calculate the length for this parallel request
                        int length = data.Length - total - parallelLengths.Sum();
                        if (length > 0)
                        {
                            // ensure the length didn't go over the max; adjust as necessary
                            if (length > Info.MaxMessageSize - 8)
                            {
                                length = Info.MaxMessageSize - 8;
                            }

                            // create the request with the specified block start
                            var blockData = new byte[length];
                            // The source offset and the target address both use total plus the
                            // lengths already queued this round, which keeps each block aligned
                            // with its address.
                            Buffer.BlockCopy(data, total + parallelLengths.Sum(), blockData, 0, length);

                            // build the request and store the length
                            var request = BuildWriteRequest(address + total + parallelLengths.Sum(), blockData);
                            requests.Add(request);
                            parallelLengths.Add(length);
                        }
                    }

                    // if there are requests, send them
                    if (requests.Count > 0)
                    {
                        // send the request(s) and get the reply
                        const int timeout = 1500;
                        var replies = Transfer(requests.ToArray(), requests.Select(r => r.Routing).ToArray(), requests[0].Command, timeout);
                        if (replies != null && replies.Length == requests.Count)
                        {
                            // process the replies in the order of the requests
                            for (var i = 0; i < requests.Count; i++)
                            {
                                // Replies are matched to requests by routing, and total grows, in
                                // request order, only for blocks the device acknowledged.
                                var reply = replies.FirstOrDefault(m => (m.Routing == requests[i].Routing));
                                if (reply != null)
                                {
                                    // check the indicator of data validity first
                                    if (reply.Data != null && reply.Data.Length == 1)
                                    {
                                        // A write reply must be a single status byte: 0x00
                                        // acknowledges the block, and any other value throws a
                                        // DeviceIOException, so no further blocks are sent.
                                        switch (reply.Data[0])
                                        {
                                            case 0x00: total += parallelLengths[i]; break;
                                            case 0x01: throw new DeviceIOException("Device response was write operation not supported");
                                            case 0x02: throw new DeviceIOException("Device response was invalid write address");
                                            case 0x03: throw new DeviceIOException("Device response was invalid write length");
                                            default: throw new DeviceIOException(string.Format("Device response was unknown error '0x{0:X2}'", reply.Data[0]));
                                        }
                                    }
                                    else
                                    {
                                        throw new DeviceIOException("Invalid device response length");
                                    }
                                }
                                else
                                {
                                    throw new DeviceIOException("No device response");
                                }
                            }
                        }
                        else
                        {
                            throw new DeviceIOException("No device response");
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The erase payload is a count byte followed by each block number as a 2-byte host-order
        /// short. Example: the single block 5 gives three bytes, count 1 then 5 and 0 on a
        /// little-endian host.
        /// </summary>
        static UsbMessage BuildEraseRequest(short[] blockNumbers)
        {
            var request = new UsbMessage((int)DRAVERIXCommand.Erase);
            request.Routing = UsbMessage.NewRouting();
            request.Data = new byte[1 + blockNumbers.Length * 2];
            request.Data[0] = (byte)blockNumbers.Length;
            for (int i = 0; i < blockNumbers.Length; i++)
            {
                BitConverter.GetBytes(blockNumbers[i]).CopyTo(request.Data, 1 + (i * 2));
            }
            return request;
        }

        /// <summary>
        /// Sends one erase request per block number, in array order, and waits for each
        /// acknowledgment before sending the next. A null array throws ArgumentException; an empty
        /// one sends nothing.
        /// </summary>
        public void Erase(short[] blockNumbers)
        {
            try
            {
                // validate the parameters
                if (blockNumbers == null)
                {
                    throw new ArgumentException("The blockNumbers field cannot be null or empty");
                }

                // create the arrays of block numbers to erase in maximum-sized sets
                var total = 0;
                while (total < blockNumbers.Length)
                {
                    // ensure the number of blocks doesn't go over the max, adjust as necessary
                    int length = blockNumbers.Length - total;
                    // Sets are capped at one block, so length is always 1 here.
                    if (length > 1)
                    {
                        length = 1;
                    }

                    // create an array of block numbers for this erase request
                    var array = new short[length];
                    Array.Copy(blockNumbers, total, array, 0, length);

                    // build the request
                    var request = BuildEraseRequest(array);

                    // send the request and get the reply
                    const int timeout = 1500;
                    // An erase reply must be one status byte. 0x00 moves on to the next block; any
                    // other value or reply shape throws and leaves later block numbers unsent.
                    var reply = Transfer(request, request.Command, timeout);
                    if (reply != null)
                    {
                        if (reply.Data != null && reply.Data.Length == 1)
                        {
                            switch(reply.Data[0])
                            {
                                case 0x00: total += length; break;
                                case 0x01: throw new DeviceIOException("Device response was erase operation not supported");
                                case 0x02: throw new DeviceIOException("Device response was invalid sector number");
                                case 0x03: throw new DeviceIOException("Device response was invalid block number");
                                default: throw new DeviceIOException(string.Format("Device response was unknown error '0x{0:X2}'", reply.Data[0]));
                            }
                        }
                        else
                        {
                            throw new DeviceIOException("Invalid device response length");
                        }
                    }
                    else
                    {
                        throw new DeviceIOException("No device response");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the range back in 4096-byte slices, which Read splits further, and throws
        /// DeviceValidationException at the first differing byte with its absolute address.
        /// Example: a mismatch at data[5000] with address 0x10000 falls in the second slice and is
        /// reported as 0x00011388.
        /// </summary>
        public void Validate(int address, byte[] data)
        {
            // read validation memory in maximum-sized blocks
            int total = 0;
            while (total < data.Length)
            {
                // read the next block of data from the device
                int len = Math.Min(data.Length - total, 4096);
                byte[] validation = Read(address + total, len);

                // verify the block byte for byte against the source data
                for (int i = 0; i < len; i++)
                {
                    if (validation[i] != data[i + total])
                    {
                        throw new DeviceValidationException(string.Format("Memory failed validation at address '0x{0:X8}'", address + total + i));
                    }
                }

                // continue the validation
                total += len;
            }
        }

        /// <summary>
        /// Erases every block from 0 to HardwareInfo.BlockCount - 1, so it depends on the hardware
        /// info read at connect; each number is cast to short.
        /// </summary>
        public void Erase()
        {
            var blocks = new List<short>();
            for (int i = 0; i < HardwareInfo.BlockCount; i++)
            {
                blocks.Add((short)i);
            }

            Erase(blocks.ToArray());
        }
    }
}
