/*
 * Checks how ZnaikaDevice turns HID reports from a keypad of vendor 0x2009 into key callbacks.
 * Each test attaches a keypad to the static HidDevices list, connects through connect, feeds it
 * reports with Report and compares the recorded key and status pairs. The keypad is detached at
 * the end because the list outlives a single test.
 */
using System.Collections.Generic;
using HidLibrary;
using USBDevice;
using Xunit;

namespace SchoolSlider.Tests
{
    public class KeypadTests
    {
        const int KEYPAD_VENDOR = 0x2009;

        /// <summary>
        /// Connects a ZnaikaDevice to a stand-in keypad and records its callbacks.
        /// </summary>
        static ZnaikaDevice connect(HidDevice keypad, List<int[]> events)
        {
            HidDevices.Attach(keypad);
            ZnaikaDevice device = new ZnaikaDevice();
            // Each callback is stored as {keyID, status}, and events is compared as a whole, so
            // the order of callbacks matters.
            device.CallbackDevice += (keyID, status) => { events.Add(new[] { keyID, status }); return 0; };
            // Connect has to find the keypad among the attached devices, which is why Attach comes
            // first.
            Assert.True(device.Connect());
            return device;
        }

        [Fact]
        public void KeypadReportsBecomeKeyPressesAndReleases()
        {
            HidDevice keypad = new HidDevice(KEYPAD_VENDOR);
            List<int[]> events = new List<int[]>();
            connect(keypad, events);
            try
            {
                // The assertion below expects this report, ending in 0x55, to give key 1 pressed,
                // and the next one, with 0x3F in place of 0x3E, key 1 released.
                keypad.Report(0, 1, 0x3E, 0x55);
                keypad.Report(0, 1, 0x3F, 0x55);
                // Row 2, column 2 pressed.
                keypad.Report(0, 2, 0x3B, 0x55);
                Assert.Equal(new[] { new[] { 1, 1 }, new[] { 1, 0 }, new[] { 21, 1 } }, events);
            }
            finally
            {
                // Detaching in finally keeps a failed assertion from leaving the keypad in the
                // static list for later tests.
                HidDevices.Detach(keypad);
            }
        }

        [Fact]
        public void ReportWithoutMarkerGivesNothingAndReadingGoesOn()
        {
            HidDevice keypad = new HidDevice(KEYPAD_VENDOR);
            List<int[]> events = new List<int[]>();
            connect(keypad, events);
            try
            {
                // The last byte is 0x54 rather than 0x55, so no callback is expected.
                keypad.Report(0, 1, 0x3E, 0x54);
                // A short report, as when the keypad is pulled out during a read.
                keypad.Report(0, 1);
                Assert.Empty(events);
                // After two rejected reports a valid one must still arrive, here as key 15
                // pressed, showing that reading went on.
                keypad.Report(0, 3, 0x3E, 0x55);
                Assert.Equal(new[] { new[] { 15, 1 } }, events);
            }
            finally
            {
                HidDevices.Detach(keypad);
            }
        }

        [Fact]
        public void RemovedKeypadIsClosedAndNothingMoreIsRead()
        {
            HidDevice other = new HidDevice(0x1234);
            HidDevices.Attach(other);
            HidDevice keypad = new HidDevice(KEYPAD_VENDOR);
            List<int[]> events = new List<int[]>();
            ZnaikaDevice device = connect(keypad, events);
            // Connecting takes only the keypad, so the device of vendor 0x1234 is never opened.
            Assert.False(other.IsOpen);

            HidDevices.Detach(keypad);
            // After removal this report must give no callback, and the keypad must be found
            // closed.
            keypad.Report(0, 1, 0x3E, 0x55);

            Assert.False(keypad.IsOpen);
            Assert.Empty(events);
            // Only a device of the keypad's vendor is taken.
            Assert.False(device.Connect());
            // Removes the other device from the static list before the test ends.
            HidDevices.Detach(other);
        }
    }
}
