/*
 * Holds one joystick-axis binding and converts it to and from a single comma-separated text
 * record. The binding is the device name, the axis display name, the device instance Guid, an axis
 * key and a reverse flag. AddAxis fills an empty binding, and LoadFromDataString and
 * GenerateDataString round-trip the record. Clear resets every field, so HasAxis reports false
 * until both a Guid and an axis key are set.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace DRADEREX
{
    class AxisMappingInstance
    {
        String JoystickName;
        Guid InstanceGuid;
        String AxisFriendlyName;
        String AxisName;
        public bool Reverse;
        public AxisMappingInstance()
        {
            Clear();
        }
        public String GenerateDataString()
        {
            if (HasAxis())
            {
                string AdditionalData = "";
                if (Reverse)
                    AdditionalData = "^";
                // The record layout is axis:joystick,friendly,{guid},[^]axisname. Commas in the
                // two names become VK_COMMA so the record still splits into exactly four atoms,
                // and a ^ before the axis key marks Reverse. Example: Stick, X Axis, reversed
                // XAxis gives axis:Stick,X Axis,{guid},^XAxis.
                return "axis:" + JoystickName.Replace(",", "VK_COMMA") +
                    "," + AxisFriendlyName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") +
                    "," + AdditionalData + AxisName;
            }
            return "";
        }
        public String GenerateHumanReadableString()
        {
            if (HasAxis())
            {
                String AdditionalStr = "";
                if (Reverse)
                    AdditionalStr = " (Reverse)";
                return JoystickName + ", " + AxisFriendlyName + AdditionalStr;
            }
            return "";
        }
        public void LoadFromDataString(String Data)
        {
            // Clearing first means a record that fails to match leaves an empty binding rather
            // than the previous one.
            Clear();

            if (Data == "")
            {
                return;
            }
            if (Data.StartsWith("axis:", StringComparison.CurrentCultureIgnoreCase))
            {
                String[] Atoms = Data.Substring(5).Split(new char[] { ',' });
                // Records without exactly four atoms are ignored. If the Guid atom does not parse,
                // TryParse leaves g as Guid.Empty, so HasAxis stays false even though the names
                // are filled.
                if (Atoms.Length == 4)
                {
                    Guid g = Guid.Empty;
                    try
                    {
                        Guid.TryParse(Atoms[2], out g);
                        JoystickName = Atoms[0].Replace("VK_COMMA", ",");// Name of the js
                        AxisFriendlyName = Atoms[1].Replace("VK_COMMA", ",");// Name of the axis
                        InstanceGuid = g;// Guid instance

                        if (Atoms[3].StartsWith("^", StringComparison.CurrentCultureIgnoreCase))
                        {
                            AxisName = Atoms[3].Substring(1);
                            Reverse = true;
                        }
                        else
                        {
                            AxisName = Atoms[3];
                            Reverse = false;
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }
        public void Clear()
        {
            JoystickName = "";
            Reverse = false;
            AxisName = "";
            AxisFriendlyName = "";
            InstanceGuid = Guid.Empty;
        }
        public bool CanAcceptAxis()
        {
            // A new axis is accepted while any name field is empty; the Guid is not checked here,
            // unlike in HasAxis.
            if (JoystickName == "" || AxisFriendlyName == "" || AxisName == "")
            {
                return true;
            }
            return false;
        }
        public bool HasAxis()
        {
            if (InstanceGuid == Guid.Empty || AxisName == "")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reverse is left as it was, so a reverse flag set before this call carries over to the
        /// new axis.
        /// </summary>
        public bool AddAxis(System.Guid InstanceGUID, String Axisname, String Joystickname, String Axisfriendlyname)
        {
            if (CanAcceptAxis())
            {
                InstanceGuid = InstanceGUID;
                AxisName = Axisname;
                JoystickName = Joystickname;
                AxisFriendlyName = Axisfriendlyname;
                return true;
            }
            return false;
        }
    }
}
