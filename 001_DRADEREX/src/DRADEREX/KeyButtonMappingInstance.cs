/*
 * Holds one input binding that is either a keyboard combination or a single joystick button, never
 * both, and converts it to and from a text record. Mode starts Indeterminate and is fixed by the
 * first successful AddKey or AddEvent. After that, the other kind is refused until Clear. Key
 * names come from InputMappingSystem's static maps, so that system must be initialized before key
 * records are loaded or generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows;

namespace DRADEREX
{
    class KeyButtonMappingInstance
    {
        enum MappingMode
        {
            MappingMode_Indeterminate,
            MappingMode_Keys,
            MappingMode_Joystick,
        }
        MappingMode Mode;

        string JoystickName;
        string ButtonName;
        Guid InstanceGuid;
        int ButtonID;

        /// <summary>
        /// Used as a set of pressed keys; the bool values are never read.
        /// </summary>
        Dictionary<Key, bool> Keys;

        public void LoadFromDataString(String Data)
        {
            Clear();

            if (Data == "")
            {
                return;
            }

            String LowData = Data.ToLower();
            // The prefix is tested on a lowercased copy, but the atoms are cut from the original
            // Data so names keep their case.
            if (LowData.StartsWith("button:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Joystick;
                String[] Atoms = Data.Substring(7).Split(new char[] { ',' });
                if (Atoms.Length == 4)
                {
                    Guid g = Guid.Empty;
                    int ID = -1;
                    try
                    {
                        Guid.TryParse(Atoms[2], out g);
                        // On parse failure, TryParse sets g to Guid.Empty and ID to 0, so a bad
                        // Guid makes HasEvent false while a bad ID becomes button 0. Mode is
                        // already Joystick even when the atom count is not four.
                        int.TryParse(Atoms[3], out ID);
                        JoystickName = Atoms[0].Replace("VK_COMMA", ",");// Name of the js
                        ButtonName = Atoms[1].Replace("VK_COMMA", ",");// Name of the button
                        InstanceGuid = g;// Guid instance
                        ButtonID = ID;// ID of the button    
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
            else if (LowData.StartsWith("key:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Keys;
                // Tokens are looked up exactly and case-sensitively; unknown names are dropped and
                // AddKey's size limit applies. Example: key:shift+a yields the first Key mapped to
                // shift plus Key.A.
                String[] Atoms = Data.Substring(4).Split(new char[] { '+' });
                foreach (string s in Atoms)
                {
                    if (InputMappingSystem.StringToKeyMap.ContainsKey(s))
                    {
                        AddKey(InputMappingSystem.StringToKeyMap[s]);
                    }
                }
            }
        }

        public String GenerateDataString()
        {
            if (HasEvent() || HasKeys())
            {
                if (Mode == MappingMode.MappingMode_Keys)
                {
                    return "key:" + GenerateVKeyString();
                }
                else if (Mode == MappingMode.MappingMode_Joystick)
                {
                    // Uses the same four-atom layout as the axis record, with the button number
                    // last instead of the axis key.
                    return "button:" + JoystickName.Replace(",", "VK_COMMA") + "," + ButtonName.Replace(",", "VK_COMMA") + "," +
                    InstanceGuid.ToString("B") + "," + ButtonID.ToString();
                }
            }
            return "";
        }

        public String GenerateHumanReadableString()
        {
            if (HasEvent() || HasKeys())
            {
                if (Mode == MappingMode.MappingMode_Keys)
                {
                    return GenerateHumanReadableKeyString();
                }
                else if (Mode == MappingMode.MappingMode_Joystick)
                {
                    return JoystickName + ", " + ButtonName;
                }
            }
            return "";
        }

        public KeyButtonMappingInstance()
        {
            Mode = MappingMode.MappingMode_Indeterminate;
            Keys = new Dictionary<Key, bool>();
            Clear();
        }

        public void Clear()
        {
            Keys.Clear();
            InstanceGuid = Guid.Empty;
            JoystickName = "";
            ButtonName = "";
            ButtonID = -1;
            Mode = MappingMode.MappingMode_Indeterminate;
        }

        /// <summary>
        /// An event can be set only while no complete button is stored and the binding is not
        /// already a key combination.
        /// </summary>
        public bool CanAcceptEvent()
        {
            if (Mode == MappingMode.MappingMode_Keys)
            {
                return false;
            }
            else if (InstanceGuid == Guid.Empty || ButtonID == -1)
            {
                return true;
            }
            return false;
        }
        public bool AddEvent(System.Guid InstanceGUID, int ButtonId, String Joystickname, String Buttonname)
        {
            if (CanAcceptEvent())
            {
                // Passing the same Guid and ID as the partial values already stored returns false
                // and changes nothing.
                if (InstanceGuid != InstanceGUID || ButtonID != ButtonId)
                {
                    InstanceGuid = InstanceGUID;
                    ButtonID = ButtonId;
                    JoystickName = Joystickname;
                    ButtonName = Buttonname;
                    Mode = MappingMode.MappingMode_Joystick;
                    return true;
                }
            }
            return false;
        }

        public bool HasEvent()
        {
            if (InstanceGuid != Guid.Empty && ButtonID != -1)
            {
                return true;
            }
            return false;
        }
        private bool CanAcceptKeys()
        {
            if(Mode == MappingMode.MappingMode_Joystick)
                return false;
            
            // Up to three keys are allowed with Shift or Ctrl present, otherwise two. Adding Shift
            // then A leaves room for a third key. Adding A then B refuses a later Shift, because
            // the set already has two keys and no modifier.
            if(Keys.ContainsKey(Key.LeftShift) || Keys.ContainsKey(Key.RightShift) ||
                Keys.ContainsKey(Key.LeftCtrl) || Keys.ContainsKey(Key.RightCtrl))
            {
                if(Keys.Count < 3)
                {
                    return true;
                }
            }
            else if(Keys.Count < 2)
            {
                return true;
            }
            return false;
        }
        private string GenerateVKeyString()
        {
            if (Mode != MappingMode.MappingMode_Keys)
            {
                return "";
            }

            string res = "";
            // Keys are joined with + in the dictionary's enumeration order.
            foreach (KeyValuePair<Key, bool> e in Keys)
            {
                if (res != "")
                {
                    res += "+";
                }
                res += InputMappingSystem.KeyToStringMap[e.Key];
            }
            return res;
        }

        private string GenerateHumanReadableKeyString()
        {
            if (Mode != MappingMode.MappingMode_Keys)
            {
                return "";
            }

            return InputMappingSystem.ConvertVKeyToHumanReadableKey(GenerateVKeyString());
        }
        public bool AddKey(Key e)
        {
            // Keys without a name in KeyToStringMap are refused, so the indexer lookup in
            // GenerateVKeyString always finds each stored key.
            if (InputMappingSystem.KeyToStringMap.ContainsKey(e) && CanAcceptKeys() && Keys.ContainsKey(e) == false)
            {
                Keys[e] = true;
                Mode = MappingMode.MappingMode_Keys;
                return true;
            }
            return false;
        }

        public bool HasKeys()
        {
            return Keys.Count > 0;
        }
    }
}
