/*
 * Turns key events from the device into OnKeyDown, OnKeyUp and OnKeyPressed events, and repeats
 * OnKeyPressed while a key is held. The constructor connects the device, routes its callback to
 * DeviceEvent, and starts a 50 ms timer. DeviceEvent records each key's state in m_keyStates. On
 * each tick the timer reads those states and counts in m_lastTimePressed how long each key has
 * been held. Both paths deliver events only to handlers whose target is a WPF Window, queued on
 * that window's dispatcher. Disconnect releases the timer and the device.
 */
using System;
using USBDevice;

namespace SchoolSlider
{
    public class KeyboardDeviceListener
    {
        const string dllName = "device.dll";

        ZnaikaDevice m_device;
        bool m_isDeviceConnected;


        System.Timers.Timer m_timer;

        /// <summary>
        /// Key codes as the device reports them in DeviceEvent's keyID; values 1 to 15 are the
        /// numbered keys.
        /// </summary>
        public enum KeybDeviceKeys
        {
            KEY_KEYNUM_1 = 1,
            KEY_KEYNUM_2 = 2,
            KEY_KEYNUM_3 = 3,
            KEY_KEYNUM_4 = 4,
            KEY_KEYNUM_5 = 5,
            KEY_KEYNUM_6 = 6,
            KEY_KEYNUM_7 = 7,
            KEY_KEYNUM_8 = 8,
            KEY_KEYNUM_9 = 9,
            KEY_KEYNUM_10 = 10,
            KEY_KEYNUM_11 = 11,
            KEY_KEYNUM_12 = 12,
            KEY_KEYNUM_13 = 13,
            KEY_KEYNUM_14 = 14,
            KEY_KEYNUM_15 = 15,
            KEY_UP = 16,
            KEY_ENTER = 17,
            KEY_LEFT = 18,
            KEY_DOWN = 19,
            KEY_RIGHT = 20,
            KEY_PRINT = 21,
            KEY_EXIT = 22,
            KEY_OK = 23,
            KEY_HELP = 24,
        }

        public event Action<KeybDeviceKeys> OnKeyDown;
        public event Action<KeybDeviceKeys> OnKeyUp;
        /// <summary>
        /// Raised on a release that follows a press, and repeatedly by the timer while a key is
        /// held.
        /// </summary>
        public event Action<KeybDeviceKeys> OnKeyPressed;

        /// <summary>
        /// Indexed by key code: 1 means held and 0 means released. A key code must be below 255, or
        /// indexing throws.
        /// </summary>
        int[] m_keyStates = new int[0xff];
        /// <summary>
        /// Counts timer ticks since the key went down, not time, and is reset to 0 on release.
        /// </summary>
        long[] m_lastTimePressed = new long[0xff];

        public KeyboardDeviceListener()
        {
            if (m_device == null)
            {
                m_device = new ZnaikaDevice();
                m_device.CallbackDevice += new ZnaikaDevice.CallbackDeviceEvent(DeviceEvent);
                // The result of Connect is kept, but the timer below starts whether or not the
                // connection succeeded.
                m_isDeviceConnected = m_device.Connect();
            }

            m_timer = new System.Timers.Timer();
            m_timer.Interval = 50;
            m_timer.Elapsed += new System.Timers.ElapsedEventHandler(m_timer_Elapsed);
            m_timer.Start();
        }

        public void Disconnect()
        {
            // Nothing connects the listener again, so the repeat timer is released here.
            m_timer.Dispose();
            if (m_device != null)
            {
                m_device.Disconnect();
                m_device = null;
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread every 50 ms. For each held key the tick counter grows by
        /// one. Up to 40 ticks, about 2 s, OnKeyPressed fires on every 5th tick, which is every 250
        /// ms, and after that on every tick. For example, ticks 5, 10 and so on up to 40 fire, then
        /// 41, 42 and every tick after.
        /// </summary>
        void m_timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            for (int i = 0; i < 0xff; i++)
            {
                if (m_keyStates[i] == 1)
                {
                    m_lastTimePressed[i]++;


                    int multi = 5;
                    if (m_lastTimePressed[i] > 40)
                    {
                        multi = 1;
                    }

                    if (m_lastTimePressed[i] % multi == 0)
                    {
                        KeybDeviceKeys code = (KeybDeviceKeys)i;
                        if (OnKeyPressed != null)
                        {
                            // Handlers whose target is not a Window, including static methods, are
                            // skipped here.
                            foreach (var del in OnKeyPressed.GetInvocationList())
                            {
                                if (del.Target is System.Windows.Window)
                                {
                                    var wnd = del.Target as System.Windows.Window;
                                    wnd.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        del.Method.Invoke(wnd, new object[] { code });
                                    }));

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues each handler whose target is a Window on that window's dispatcher and calls it by
        /// reflection with the key. Other handlers are skipped. The method returns before any
        /// handler has run.
        /// </summary>
        private void InvokeInRightThread(MulticastDelegate m, KeybDeviceKeys code)
        {
            Delegate[] dels = m.GetInvocationList();

            foreach (var del in dels)
            {
                if (del.Target is System.Windows.Window)
                {
                    var wnd = del.Target as System.Windows.Window;
                    wnd.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        del.Method.Invoke(wnd, new object[] { code });
                    }));

                }
            }
        }

        /// <summary>
        /// Device callback. A keyStatus of 1 marks a press and raises OnKeyDown. A keyStatus of 0
        /// raises OnKeyUp and resets the held-tick counter. It always returns 0.
        /// </summary>
        int DeviceEvent(int keyID, int keyStatus)
        {
            int oldStatus = m_keyStates[keyID];

            m_keyStates[keyID] = keyStatus;

            var key = (KeybDeviceKeys)keyID;
            if (keyStatus == 1)
            {
                if (OnKeyDown != null)
                {
                    InvokeInRightThread(OnKeyDown, key);
                }
            }

            if (keyStatus == 0)
            {
                if (OnKeyUp != null)
                {
                    InvokeInRightThread(OnKeyUp, key);
                }

                // OnKeyPressed fires only if the stored state was not already 0, so a repeated
                // release report, or a release with no recorded press, raises no press.
                if (oldStatus != keyStatus)
                {
                    if (OnKeyPressed != null)
                    {
                        InvokeInRightThread(OnKeyPressed, key);
                    }
                }

                m_lastTimePressed[keyID] = 0;
            }


            return 0;
        }

        void keyRepeatThread()
        {

        }


    }



}
