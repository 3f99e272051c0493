// Stand-in for the HidLibrary package (not served by NuGet here), holding only what
// USBDevice.ZnaikaDevice calls. It reaches no USB: a caller (a test) attaches stand-in
// devices with HidDevices.Attach, gives them input reports with HidDevice.Report and takes
// them away with HidDevices.Detach. With nothing attached, Enumerate finds no device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HidLibrary
{
    public class HidDeviceData
    {
        public HidDeviceData(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }

    public class HidDevice
    {
        readonly Queue<byte[]> m_reports = new Queue<byte[]>();
        Action<HidDeviceData> m_pendingRead;

        public HidDevice(int vendorId)
        {
            VendorId = vendorId;
        }

        public int VendorId { get; private set; }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Inserted and Removed are raised only while this is on.
        /// </summary>
        public bool MonitorDeviceEvents { get; set; }

        public event Action Inserted;
        public event Action Removed;

        public void OpenDevice()
        {
            IsOpen = true;
        }

        /// <summary>
        /// A closed device drops its reports and its pending read.
        /// </summary>
        public void CloseDevice()
        {
            IsOpen = false;
            m_reports.Clear();
            m_pendingRead = null;
        }

        /// <summary>
        /// Reads one input report: the callback gets the next report, at once if one is waiting.
        /// </summary>
        public void Read(Action<HidDeviceData> callback)
        {
            m_pendingRead = callback;
            deliver();
        }

        /// <summary>
        /// The device sends an input report; an open device hands it to the pending read.
        /// </summary>
        public void Report(params byte[] data)
        {
            if (IsOpen)
            {
                m_reports.Enqueue(data);
                deliver();
            }
        }

        void deliver()
        {
            if (m_pendingRead != null && m_reports.Count > 0)
            {
                Action<HidDeviceData> callback = m_pendingRead;
                m_pendingRead = null;
                callback(new HidDeviceData(m_reports.Dequeue()));
            }
        }

        internal void raise(bool inserted)
        {
            Action handler = inserted ? Inserted : Removed;
            if (MonitorDeviceEvents && handler != null)
            {
                handler();
            }
        }
    }

    public static class HidDevices
    {
        static readonly List<HidDevice> s_attached = new List<HidDevice>();

        public static IEnumerable<HidDevice> Enumerate(int vendorId)
        {
            lock (s_attached)
            {
                return s_attached.Where(d => d.VendorId == vendorId).ToList();
            }
        }

        public static void Attach(HidDevice device)
        {
            lock (s_attached)
            {
                s_attached.Add(device);
            }
            device.raise(true);
        }

        public static void Detach(HidDevice device)
        {
            lock (s_attached)
            {
                s_attached.Remove(device);
            }
            device.raise(false);
        }
    }
}
