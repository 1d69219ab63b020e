/*
 * Provides a process-wide keyboard key-name table and a background joystick poller built on
 * SharpDX DirectInput. InitializeInputMappingSystem fills KeyToStringMap and its reverse,
 * StringToKeyMap, and stores the two callbacks and the polling settings. It then enumerates game
 * devices into Joysticks and starts jsproc on its own thread. jsproc repeatedly reads each device
 * and compares buttons and axes with the last reported state held in the Button and Axis objects.
 * It invokes the callbacks with the joystick's index in Joysticks. CleanupInputMappingSystem stops
 * that thread before disposing the devices, because the poller reads them without any locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Threading;
using SharpDX.DirectInput;

namespace DRADEREX
{
    class InputMappingSystem
    {
        public static Dictionary<Key, String> KeyToStringMap;
        public static Dictionary<String, Key> StringToKeyMap;
        static DirectInput directinput;
        static Thread jsthread;
        /// <summary>
        /// Set only by CleanupDirectInput to make jsproc leave its loop, then reset so a later
        /// initialization can poll again.
        /// </summary>
        static bool endjsthread = false;
        static int PollSleepTime;
        /// <summary>
        /// Axis movement smaller than this produces no event; it is measured from the last value
        /// reported to JoystickAxisHandler.
        /// </summary>
        static int MinimumAxisDelta;

        /// <summary>
        /// Button callback signature: joystick index in Joysticks, button index, new pressed state.
        /// </summary>
        public delegate void void_int_int_bool(int arg1, int arg2, bool arg3);
        /// <summary>
        /// Axis callback signature: joystick index, axis key such as XAxis or slider, new axis
        /// value.
        /// </summary>
        public delegate void void_int_string_int(int arg1, string arg2, int arg3);
        /// <summary>
        /// Both handlers are invoked from the polling thread, not from the thread that called
        /// InitializeInputMappingSystem.
        /// </summary>
        static void_int_int_bool JoystickEventHandler = null;
        static void_int_string_int JoystickAxisHandler = null;

        /// <summary>
        /// Filled once by InitializeDirectInput; a joystick's index in this list is the joystick
        /// number passed to the handlers.
        /// </summary>
        public static List<JoystickObject> Joysticks;

        public class Button
        {
            public void SetState(bool State)
            {
                // PreviousState records the last state already reported, so jsproc fires again
                // only when a later poll differs from it.
                PreviousState = State;
            }
            public string Name;
            public bool PreviousState;
            public int Offset;
        }

        public class Axis
        {
            public void SetState(int State)
            {
                PreviousState = State;
            }

            public string Name;
            public int Offset;
            public int PreviousState;
        }

        public class JoystickObject
        {
            public JoystickObject()
            {
                Buttons = new Dictionary<int, Button>();
                Axes = new Dictionary<string, Axis>();
            }
            /// <summary>
            /// The finalizer releases the device acquisition only if CleanupDirectInput has not
            /// already disposed the device.
            /// </summary>
            ~JoystickObject()
            {
                if (Device != null && Device.IsDisposed == false)
                {
                    Device.Unacquire();
                }
            }
            public Joystick Device;
            public Dictionary<int, Button> Buttons;
            public Dictionary<string, Axis> Axes;
        }

        /// <summary>
        /// Must run before KeyButtonMappingInstance loads or generates key strings, since both maps
        /// are null until then. By default it polls every 200 ms and reports axis moves of at least
        /// 1024.
        /// </summary>
        public static void InitializeInputMappingSystem(void_int_int_bool JsEventHandler = null,
            void_int_string_int jsAxisHandler = null, int SleepTime = 200, int MinimumDelta = 1024)
        {
            KeyToStringMap = new Dictionary<Key, string>();

            // Alphabet
            KeyToStringMap[Key.A] = "a";
            KeyToStringMap[Key.B] = "b";
            KeyToStringMap[Key.C] = "c";
            KeyToStringMap[Key.D] = "d";
            KeyToStringMap[Key.E] = "e";
            KeyToStringMap[Key.F] = "f";
            KeyToStringMap[Key.G] = "g";
            KeyToStringMap[Key.H] = "h";
            KeyToStringMap[Key.I] = "i";
            KeyToStringMap[Key.J] = "j";
            KeyToStringMap[Key.K] = "k";
            KeyToStringMap[Key.L] = "l";
            KeyToStringMap[Key.M] = "m";
            KeyToStringMap[Key.N] = "n";
            KeyToStringMap[Key.O] = "o";
            KeyToStringMap[Key.P] = "p";
            KeyToStringMap[Key.Q] = "q";
            KeyToStringMap[Key.R] = "r";
            KeyToStringMap[Key.S] = "s";
            KeyToStringMap[Key.T] = "t";
            KeyToStringMap[Key.U] = "u";
            KeyToStringMap[Key.V] = "v";
            KeyToStringMap[Key.W] = "w";
            KeyToStringMap[Key.X] = "x";
            KeyToStringMap[Key.Y] = "y";
            KeyToStringMap[Key.Z] = "z";

            // Numbers
            KeyToStringMap[Key.D1] = "1";
            KeyToStringMap[Key.D2] = "2";
            KeyToStringMap[Key.D3] = "3";
            KeyToStringMap[Key.D4] = "4";
            KeyToStringMap[Key.D5] = "5";
            KeyToStringMap[Key.D6] = "6";
            KeyToStringMap[Key.D7] = "7";
            KeyToStringMap[Key.D8] = "8";
            KeyToStringMap[Key.D9] = "9";
            KeyToStringMap[Key.D0] = "0";

            // NumPad
            KeyToStringMap[Key.NumPad0] = "vk_numpad0";
            KeyToStringMap[Key.NumPad1] = "vk_numpad1";
            KeyToStringMap[Key.NumPad2] = "vk_numpad2";
            KeyToStringMap[Key.NumPad3] = "vk_numpad3";
            KeyToStringMap[Key.NumPad4] = "vk_numpad4";
            KeyToStringMap[Key.NumPad5] = "vk_numpad5";
            KeyToStringMap[Key.NumPad6] = "vk_numpad6";
            KeyToStringMap[Key.NumPad7] = "vk_numpad7";
            KeyToStringMap[Key.NumPad8] = "vk_numpad8";
            KeyToStringMap[Key.NumPad9] = "vk_numpad9";

            // Misc
            KeyToStringMap[Key.Capital] = "caps_lock";
            KeyToStringMap[Key.Divide] = "vk_divide";
            KeyToStringMap[Key.Multiply] = "vk_multiply";
            KeyToStringMap[Key.Subtract] = "vk_subtract";
            KeyToStringMap[Key.Add] = "vk_add";
            KeyToStringMap[Key.Decimal] = "num_del";
            KeyToStringMap[Key.Back] = "backspace";
            KeyToStringMap[Key.Tab] = "tab";
            KeyToStringMap[Key.Pause] = "vk_pause";

            // Combination keys
            KeyToStringMap[Key.Oem4] = "vk_lbracket";
            KeyToStringMap[Key.Oem6] = "vk_rbracket";
            KeyToStringMap[Key.OemPlus] = "vk_plus";
            KeyToStringMap[Key.OemPeriod] = "vk_period";
            KeyToStringMap[Key.Oem3] = "vk_tilde";
            KeyToStringMap[Key.OemComma] = "vk_comma";
            KeyToStringMap[Key.Oem1] = "vk_semicolon";
            KeyToStringMap[Key.Oem7] = "vk_quote";
            KeyToStringMap[Key.Return] = "enter";

            // Modifiers
            KeyToStringMap[Key.LeftShift] = "shift";
            KeyToStringMap[Key.RightShift] = "shift";
            KeyToStringMap[Key.LeftCtrl] = "ctrl";
            KeyToStringMap[Key.RightCtrl] = "ctrl";

            // Not printed
            KeyToStringMap[Key.Oem102] = "vk_backslash";
            KeyToStringMap[Key.Oem2] = "vk_slash";
            KeyToStringMap[Key.OemMinus] = "vk_minus";
            KeyToStringMap[Key.Scroll] = "scroll_lock";
            KeyToStringMap[Key.Return] = "enter";
            KeyToStringMap[Key.Escape] = "esc";
            KeyToStringMap[Key.F1] = "f1";
            KeyToStringMap[Key.F2] = "f2";
            KeyToStringMap[Key.F3] = "f3";
            KeyToStringMap[Key.F4] = "f4";
            KeyToStringMap[Key.F5] = "f5";
            KeyToStringMap[Key.F6] = "f6";
            KeyToStringMap[Key.F7] = "f7";
            KeyToStringMap[Key.F8] = "f8";
            KeyToStringMap[Key.F9] = "f9";
            KeyToStringMap[Key.F10] = "f10";
            KeyToStringMap[Key.F11] = "f11";
            KeyToStringMap[Key.F12] = "f12";

            KeyToStringMap[Key.Space] = "space";

            // The reverse map keeps only the first Key the enumeration yields for each name, so
            // shift and ctrl each map back to a single Key. Later duplicates are skipped, which
            // keeps Add from throwing.
            StringToKeyMap = new Dictionary<string, Key>();
            foreach (KeyValuePair<Key, String> kvp in KeyToStringMap)
            {
                if (StringToKeyMap.ContainsKey(kvp.Value) == false)
                {
                    StringToKeyMap.Add(kvp.Value, kvp.Key);
                }
            }

            PollSleepTime = SleepTime;
            JoystickEventHandler = JsEventHandler;
            JoystickAxisHandler = jsAxisHandler;
            MinimumAxisDelta = MinimumDelta;

            // Device enumeration and the thread start come last, after the handlers and thresholds
            // the thread reads have been stored.
            InitializeDirectInput();
        }
        /// <summary>
        /// Replacements run in sequence over the whole string, so combined strings work:
        /// ctrl+vk_plus becomes ctrl+= and vk_numpad3 becomes num_3.
        /// </summary>
        public static String ConvertVKeyToHumanReadableKey(String Key)
        {
            Key = Key.Replace("vk_minus", "-");
            Key = Key.Replace("vk_backslash", "\\");
            Key = Key.Replace("vk_slash", "/");
            Key = Key.Replace("vk_quote", "'");
            Key = Key.Replace("vk_semicolon", ";");
            Key = Key.Replace("vk_comma", ",");
            Key = Key.Replace("vk_tilde", "`");
            Key = Key.Replace("vk_period", ".");
            Key = Key.Replace("vk_plus", "=");
            Key = Key.Replace("vk_rbracket", "]");
            Key = Key.Replace("vk_lbracket", "[");
            Key = Key.Replace("vk_pause", "pause");
            Key = Key.Replace("vk_add", "add");
            Key = Key.Replace("vk_subtract", "subtract");
            Key = Key.Replace("vk_divide", "divide");
            Key = Key.Replace("vk_numpad0", "num_0");
            Key = Key.Replace("vk_numpad1", "num_1");
            Key = Key.Replace("vk_numpad2", "num_2");
            Key = Key.Replace("vk_numpad3", "num_3");
            Key = Key.Replace("vk_numpad4", "num_4");
            Key = Key.Replace("vk_numpad5", "num_5");
            Key = Key.Replace("vk_numpad6", "num_6");
            Key = Key.Replace("vk_numpad7", "num_7");
            Key = Key.Replace("vk_numpad8", "num_8");
            Key = Key.Replace("vk_numpad9", "num_9");
            return Key;
        }
        /// <summary>
        /// The inverse of the table above for display strings, for example ctrl+= becomes
        /// ctrl+vk_plus and num_3 becomes vk_numpad3. Matching is plain substring replacement, so a
        /// word such as add is rewritten wherever it appears in the input.
        /// </summary>
        public static String ConvertHumanReadableKeyToVKey(String Key)
        {
            Key = Key.Replace("-", "vk_minus");
            Key = Key.Replace("\\", "vk_backslash");
            Key = Key.Replace("/", "vk_slash");
            Key = Key.Replace("'", "vk_quote");
            Key = Key.Replace(";", "vk_semicolon");
            Key = Key.Replace(",", "vk_comma");
            Key = Key.Replace("`", "vk_tilde");
            Key = Key.Replace(".", "vk_period");
            Key = Key.Replace("=", "vk_plus");
            Key = Key.Replace("]", "vk_rbracket");
            Key = Key.Replace("[", "vk_lbracket");
            Key = Key.Replace("pause", "vk_pause");
            Key = Key.Replace("add", "vk_add");
            Key = Key.Replace("subtract", "vk_subtract");
            Key = Key.Replace("divide", "vk_divide");
            Key = Key.Replace("num_0", "vk_numpad0");
            Key = Key.Replace("num_1", "vk_numpad1");
            Key = Key.Replace("num_2", "vk_numpad2");
            Key = Key.Replace("num_3", "vk_numpad3");
            Key = Key.Replace("num_4", "vk_numpad4");
            Key = Key.Replace("num_5", "vk_numpad5");
            Key = Key.Replace("num_6", "vk_numpad6");
            Key = Key.Replace("num_7", "vk_numpad7");
            Key = Key.Replace("num_8", "vk_numpad8");
            Key = Key.Replace("num_9", "vk_numpad9");
            return Key;
        }

        public static void CleanupInputMappingSystem()
        {
            CleanupDirectInput();
        }

        /// <summary>
        /// Returns the key under which an axis is stored in JoystickObject.Axes and matched in
        /// jsproc's switch. An empty string means the object is not a tracked axis.
        /// </summary>
        static String AxisGuidToString(Guid guid)
        {
            if (guid == ObjectGuid.XAxis) return "XAxis";
            if (guid == ObjectGuid.Slider) return "slider";
            if (guid == ObjectGuid.YAxis) return "YAxis";
            if (guid == ObjectGuid.ZAxis) return "ZAxis";
            if (guid == ObjectGuid.RxAxis) return "RxAxis";
            if (guid == ObjectGuid.RyAxis) return "RyAxis";
            if (guid == ObjectGuid.RzAxis) return "RzAxis";
            return "";
        }

        static void InitializeDirectInput()
        {
            directinput = new DirectInput();

            Joysticks = new List<JoystickObject>();
            foreach (DeviceInstance device in directinput.GetDevices())
            {
                // Only joystick, gamepad, driving and flight devices are kept; every other device
                // type is skipped.
                if (device.Type != DeviceType.Joystick && device.Type != DeviceType.Gamepad &&
                    device.Type != DeviceType.Driving && device.Type != DeviceType.Flight)
                {
                    continue;
                }

                JoystickObject newjoystick = new JoystickObject();
                newjoystick.Device = new Joystick(directinput, device.InstanceGuid);

                // Absolute mode makes GetCurrentState report axis positions rather than movement
                // since the last read, and the delta comparison in jsproc works on those
                // positions.
                newjoystick.Device.Properties.AxisMode = DeviceAxisMode.Absolute;
                newjoystick.Device.Acquire();

                foreach (var deviceObject in newjoystick.Device.GetObjects())
                {
                    if (deviceObject.ObjectType == ObjectGuid.Button)
                    {
                        Button b = new Button();
                        b.Name = deviceObject.Name;
                        b.Offset = deviceObject.Offset;
                        b.PreviousState = false;
                        // Buttons are keyed by the object's instance number, while jsproc looks
                        // them up by index into JoystickState.Buttons. A button is reported only
                        // when these two numbers match.
                        newjoystick.Buttons[deviceObject.ObjectId.InstanceNumber] = b;
                    }

                    String asStr = AxisGuidToString(deviceObject.ObjectType);
                    if (asStr != "")
                    {
                        // Only the first object of each axis type is kept, so a device with two
                        // sliders has just one tracked, and jsproc reads only Sliders[0].
                        if (newjoystick.Axes.ContainsKey(asStr) == false)
                        {
                            Axis a = new Axis();
                            a.Name = deviceObject.Name;
                            a.PreviousState = 0;
                            a.Offset = deviceObject.Offset;
                            newjoystick.Axes[asStr] = a;
                        }
                    }
                }


                Joysticks.Add(newjoystick);
            }
            // The thread starts even when no device was found; in that case each pass only sleeps.
            jsthread = new Thread(new ThreadStart(jsproc));
            jsthread.Start();
        }

        static void jsproc()
        {
            while (endjsthread == false)
            {
                int count = Joysticks.Count;

                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        // Each device is read inside its own try, so a failure on one joystick
                        // skips only that joystick for this pass.
                        JoystickState state = Joysticks[i].Device.GetCurrentState();
                    
                        int bcount = state.Buttons.Length;
                        for (int button = 0; button < bcount; button++)
                        {
                            // Buttons present in the state array but absent from the dictionary
                            // are ignored.
                            if (Joysticks[i].Buttons.ContainsKey(button) &&
                                state.Buttons[button] != Joysticks[i].Buttons[button].PreviousState)
                            {
                                if (JoystickEventHandler != null)
                                {
                                    JoystickEventHandler(i, button, state.Buttons[button]);
                                }
                                Joysticks[i].Buttons[button].SetState(state.Buttons[button]);
                            }
                        }

                        // Each axis compares its current reading with the last reported value.
                        // With MinimumAxisDelta 1024 and PreviousState 0, a reading of 1000 fires
                        // nothing and leaves PreviousState at 0. A later reading of 1100 fires
                        // with 1100 and stores it, so slow drift accumulates until it crosses the
                        // threshold.
                        foreach (KeyValuePair<String, Axis> a in Joysticks[i].Axes)
                        {
                            bool didchange = false;
                            int val = 0;
                            switch (a.Key)
                            {
                                case "RxAxis":
                                    {
                                        if (Math.Abs(state.RotationX - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            didchange = true;
                                        }
                                        val = state.RotationX;
                                    }
                                    break;
                                case "RyAxis":
                                    {
                                        if (Math.Abs(state.RotationY - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            didchange = true;
                                        }
                                        val = state.RotationY;
                                    }
                                    break;
                                case "RzAxis":
                                    {
                                        if (Math.Abs(state.RotationZ - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            didchange = true;
                                        }
                                        val = state.RotationZ;
                                    }
                                    break;
                                case "XAxis":
                                    {
                                        if (Math.Abs(state.X - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            didchange = true;
                                        }
                                        val = state.X;
                                    }
                                    break;
                                case "YAxis":
                                    {
                                        if (Math.Abs(state.Y - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            didchange = true;
                                        }
                                        val = state.Y;
                                    }
                                    break;
                                case "ZAxis":
                                    {
                                        if (Math.Abs(state.Z - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            didchange = true;
                                        }
                                        val = state.Z;
                                    }
                                    break;
                                case "slider":
                                    {
                                        // The slider assigns val only when the threshold is
                                        // passed; the outcome matches the other cases because val
                                        // is used only when didchange is true.
                                        if (Math.Abs(state.Sliders[0] - a.Value.PreviousState) >= MinimumAxisDelta)
                                        {
                                            val = state.Sliders[0];
                                            didchange = true;
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }

                            // The state is stored before the handler runs, so the next comparison
                            // is against this value even if the handler throws. Such an exception
                            // is caught below and ends this joystick's pass.
                            if (didchange)
                            {
                                a.Value.SetState(val);
                                if (JoystickAxisHandler != null)
                                {
                                    JoystickAxisHandler(i, a.Key, val);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Joystick was probably disconnected, or something crazy happened
                    }
                }
                // Sleeps once per pass over every device; this interval also bounds how long
                // CleanupDirectInput waits in Join.
                Thread.Sleep(PollSleepTime);
            }
        }

        /// <summary>
        /// Joysticks is null if initialization never ran, so this must follow
        /// InitializeInputMappingSystem.
        /// </summary>
        static void CleanupDirectInput()
        {
            // Make sure the thread isn't using joystick objects
            if ((jsthread != null) && jsthread.IsAlive)
            {
                // Join waits for the loop to finish its current pass and sleep, so devices are not
                // disposed while being read. The flag is reset so a later initialization starts a
                // running loop.
                endjsthread = true;
                jsthread.Join();
                endjsthread = false;
            }

            foreach (JoystickObject joystick in Joysticks)
            {
                joystick.Device.Unacquire();
                joystick.Device.Dispose();
            }
            // Every device was disposed above, so each JoystickObject finalizer later sees
            // IsDisposed and skips Unacquire.
            Joysticks.Clear();

            if (directinput != null)
            {
                directinput.Dispose();
            }
        }
    }

}
