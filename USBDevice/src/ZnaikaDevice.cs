/*
 * Reads key presses from a USB HID keypad with a 4-by-6 key matrix and passes each change to the
 * CallbackDevice delegate. Connect opens the first device that HidDevices.Enumerate returns for
 * 0x2009, hooks its insert and remove events, and starts a read. Each completed read goes to
 * CallbackRead, which compares one row's bits against KeyMatrix, reports the changed keys and
 * queues the next read. Disconnect, called directly or by the Removed handler, closes the device
 * and clears m_device under m_deviceLock, and that ends the read chain.
 */
using System.Linq;
using HidLibrary;

namespace USBDevice
{
    public class ZnaikaDevice
    {
        /// <summary>
        /// The open device, or null while disconnected. Connect sets it, Disconnect clears it under
        /// m_deviceLock, and CallbackRead re-queues a read only while it is non-null.
        /// </summary>
        HidDevice m_device;
        readonly object m_deviceLock = new object();
        /// <summary>
        /// Last bit seen for each key, indexed [row, col]. A 1 bit means released and a 0 bit means
        /// pressed, and an event fires only when a new bit differs from the stored one.
        /// </summary>
        private byte[,] KeyMatrix;
        /// <summary>
        /// Invoked from CallbackRead on the thread that completes the read. keyStatus is 1 when a
        /// key's bit drops to 0 and 0 when it rises to 1. The returned int is ignored.
        /// </summary>
        public CallbackDeviceEvent CallbackDevice;
        public delegate int CallbackDeviceEvent(int keyID, int keyStatus);


        public ZnaikaDevice()
        {
            // Every key starts at 1, so the first report raises events only for keys whose bit is
            // already 0.
            KeyMatrix = new byte[4, 6];
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    KeyMatrix[y, x] = 1;
                }
            }
        }

        /// <summary>
        /// Maps a matrix position to a key number: row 1 gives 1..6, row 0 gives 7..12, row 3 gives
        /// 15..20, and row 2 gives 13, 14, then 21..24. For example, row 2, column 3 gives 22. Any
        /// other row or column leaves the result at 0.
        /// </summary>
        private byte MatrixToKeyID(byte keyRow, byte keyCol)
        {
            byte keyID = 0;
            switch (keyRow)
            {
                case 0:
                {
                    switch (keyCol)
                    {
                        case 0:
                        {
                            keyID = 7;
                        }
                        break;
                        case 1:
                        {
                            keyID = 8;
                        }
                        break;
                        case 2:
                        {
                            keyID = 9;
                        }
                        break;
                        case 3:
                        {
                            keyID = 10;
                        }
                        break;
                        case 4:
                        {
                            keyID = 11;
                        }
                        break;
                        case 5:
                        {
                            keyID = 12;
                        }
                        break;
                    }
                }
                break;
                case 1:
                {
                    switch (keyCol)
                    {
                        case 0:
                        {
                            keyID = 1;
                        }
                        break;
                        case 1:
                        {
                            keyID = 2;
                        }
                        break;
                        case 2:
                        {
                            keyID = 3;
                        }
                        break;
                        case 3:
                        {
                            keyID = 4;
                        }
                        break;
                        case 4:
                        {
                            keyID = 5;
                        }
                        break;
                        case 5:
                        {
                            keyID = 6;
                        }
                        break;
                    }
                }
                break;
                case 2:
                {
                    switch (keyCol)
                    {
                        case 0:
                        {
                            keyID = 13;
                        }
                        break;
                        case 1:
                        {
                            keyID = 14;
                        }
                        break;
                        case 2:
                        {
                            keyID = 21;
                        }
                        break;
                        case 3:
                        {
                            keyID = 22;
                        }
                        break;
                        case 4:
                        {
                            keyID = 23;
                        }
                        break;
                        case 5:
                        {
                            keyID = 24;
                        }
                        break;
                    }
                }
                break;
                case 3:
                {
                    switch (keyCol)
                    {
                        case 0:
                        {
                            keyID = 15;
                        }
                        break;
                        case 1:
                        {
                            keyID = 16;
                        }
                        break;
                        case 2:
                        {
                            keyID = 17;
                        }
                        break;
                        case 3:
                        {
                            keyID = 18;
                        }
                        break;
                        case 4:
                        {
                            keyID = 19;
                        }
                        break;
                        case 5:
                        {
                            keyID = 20;
                        }
                        break;
                    }
                }
                break;
            }

            return keyID;
        }

        

        public bool Connect()
        {
            // Closes any earlier device and drops its handlers first, so calling Connect twice
            // does not leave two devices open or events hooked twice.
            Disconnect();

            m_device = HidDevices.Enumerate(0x2009).FirstOrDefault();
            if (m_device == null)
            {
                // No matching device was found, so m_device stays null and no read is started.
                return false;
            }

            m_device.OpenDevice();


            m_device.Inserted += DeviceOnInserted;
            m_device.Removed += DeviceOnRemoved;
            


            // Turns on HidLibrary's polling of the device's connection state, which is what raises
            // Inserted and Removed.
            m_device.MonitorDeviceEvents = true;
            // Starts the first asynchronous read. Every later read is queued by CallbackRead
            // itself.
            m_device.Read(CallbackRead);

            return true;
        }

        void CallbackRead(HidDeviceData a_Data)
        {
            byte keyID, row, col, newVal;

            // A report is handled only when it has at least 4 bytes and byte 3 is 0x55; byte 1
            // gives the matrix row (0..3) and byte 2 holds one bit per column. Any other report,
            // such as the empty one of a failed read, is skipped but the next read is still queued.
            if (a_Data.Data.Length > 3 && a_Data.Data[3] == 0x55)
            {
                row = a_Data.Data[1];

                // Example: with row 1 and Data[2] = 0x3D (binary 111101), only bit 1 is 0. Column
                // 1 maps to key 2, so if that key was stored as 1, CallbackDevice(2, 1) fires and
                // the other five columns stay silent.
                for (col = 0; col < 6; col++)
                {
                    newVal = (byte)(a_Data.Data[2] >> col);
                    newVal &= 1;
                    // Skips columns that did not change, so a held key gives one press event and
                    // not one per report.
                    if (KeyMatrix[row, col] != newVal)
                    {
                        // The new state is stored before the callback runs, so a repeated report
                        // does not fire the same event again.
                        KeyMatrix[row, col] = newVal;
                        keyID = MatrixToKeyID(row, col);
                        if (newVal == 0)
                        {
                            if (CallbackDevice != null)
                            {
                                CallbackDevice(keyID, 1);
                            }
                        }
                        else
                        {
                            if (CallbackDevice != null)
                            {
                                CallbackDevice(keyID, 0);
                            }
                        }
                    }
                }
            }

            // Each read handles one report, so the next read is queued here; once Disconnect has
            // cleared m_device the chain stops. The lock keeps Disconnect, which the Removed
            // handler runs on another thread, from closing the device between the check and the
            // read.
            lock (m_deviceLock)
            {
                if (m_device != null)
                    m_device.Read(CallbackRead);
            }
        }
        /// <summary>
        /// Runs when device monitoring reports removal. It only disconnects, so Connect must be
        /// called again once the device returns.
        /// </summary>
        private void DeviceOnRemoved()
        {
            Disconnect();
        }


        private void DeviceOnInserted()
        {
        }

        /// <summary>
        /// Does nothing when no device is connected, so repeated calls are harmless. KeyMatrix is
        /// not reset here, so after a new Connect changes are judged against the last states seen.
        /// </summary>
        public void Disconnect()
        {
            lock (m_deviceLock)
            {
                if (m_device != null)
                {
                    // Stops connection polling and unhooks both handlers before closing, so no
                    // Removed event arrives for a device that is already closed.
                    m_device.MonitorDeviceEvents = false;
                    m_device.Inserted -= DeviceOnInserted;
                    m_device.Removed -= DeviceOnRemoved;
                    m_device.CloseDevice();
                    // Clearing the reference is what stops CallbackRead from queueing another read
                    // on the closed device.
                    m_device = null;
                }
            }
        }

    }
}
