/*
 * Lets the user bind keyboard keys, key combinations and joystick buttons to four button actions,
 * and one joystick axis to an axis action, then stores them in an ini file. Clicking an assignment
 * button snapshots that mapping's data string, raises one set_ flag and shows the assignment
 * overlay. Key presses, joystick button presses and axis moves are then routed into whichever
 * mapping the raised flag names. The overlay's Save keeps the live edits and updates the button
 * label, Cancel reloads the snapshot, and both lower every flag. Joystick callbacks arriving off
 * the UI thread are marshalled back through the Dispatcher, and settings are read on activation
 * and written only by the main save button.
 */
using DRADEREX;
using SharpDX.DirectInput;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace F86F
{
    /// <summary>
    /// Interaction logic for Module_F86F.xaml
    /// </summary>

    public partial class Module_F86F : System.Windows.Controls.UserControl
    {
        //*******************************************************************************************
        //*******************************************************************************************

        #region Thread Delegate Tunneling Workarounds

        delegate void del_void_int_int_bool(int arg1, int arg2, bool arg3);
        /// <summary>
        /// The parameter types must match JoystickAxisEvent, because the Dispatcher.Invoke call
        /// below passes its arguments through this delegate.
        /// </summary>
        private delegate void del_void_int_string_int(int arg1, string arg2, int arg3);

        #endregion Thread Delegate Tunneling Workarounds

        //*******************************************************************************************
        //*******************************************************************************************

        #region module object storage

        private DRADEREX.KeyButtonMappingInstance electrical_cage_mapping, gun_range_decrease_mapping, gun_range_increase_mapping, radar_reject_mapping;
		/// <summary>
		/// Holds the single joystick axis binding; unlike the four key/button mappings above it
		/// takes no keys, and its Reverse flag is driven by the overlay checkbox.
		/// </summary>
		private DRADEREX.AxisMappingInstance gun_range_mapping;

        #endregion module object storage

        //*******************************************************************************************
        //*******************************************************************************************

        #region variable data

        private string input_assignment_temp;
        /// <summary>
        /// Each flag marks which mapping the open overlay is editing; the click handlers raise one,
        /// and Save and Cancel lower all five. The input routers test the flags in a fixed order
        /// and act on the first one set, so two raised flags would send input only to the earlier
        /// one. input_assignment_temp holds that mapping's data string from when the overlay
        /// opened, for Cancel to restore.
        /// </summary>
        private bool set_electrical_cage, set_gun_range_decrease, set_gun_range_increase, set_radar_reject, set_gun_range;

        #endregion variable data

        //*******************************************************************************************
        //*******************************************************************************************

        #region object functions

        public Module_F86F()
        {
            InitializeComponent();

            // A zero height is the closed state that every input handler tests, so the overlay is
            // left Visible and only its height tells the handlers whether input is being captured.
            grd_assign_overlay.Height = 0;
            grd_assign_overlay.Visibility = Visibility.Visible;

            // Registers this control's handlers as the callbacks for joystick button and axis
            // changes; both handlers check CheckAccess because they may be called from a thread
            // other than the UI thread.
            DRADEREX.InputMappingSystem.InitializeInputMappingSystem(this.JoystickButtonEvent, this.JoystickAxisEvent, 200, 1024);

			// Mappings start empty here and are filled only when ActivateModule reads the ini file
			// or the user assigns input.
			electrical_cage_mapping = new DRADEREX.KeyButtonMappingInstance();
			gun_range_decrease_mapping = new DRADEREX.KeyButtonMappingInstance();
			gun_range_increase_mapping = new DRADEREX.KeyButtonMappingInstance();
			radar_reject_mapping = new DRADEREX.KeyButtonMappingInstance();
			gun_range_mapping = new DRADEREX.AxisMappingInstance();

            input_assignment_temp = "";
            set_electrical_cage = false;
            set_gun_range_decrease = false;
            set_gun_range_increase = false;
            set_radar_reject = false;
            set_gun_range = false;
        }

        #endregion object functions

        //*******************************************************************************************
        //*******************************************************************************************

        #region standard module functions

        public void Cleanup()
        {
            // Counterpart of the InitializeInputMappingSystem call made in the constructor.
            DRADEREX.InputMappingSystem.CleanupInputMappingSystem();
        }


        public String GetObjectName() //This returns the name of this object.
        {
            return "F86F";
        }

        public String GetName() //This returns the display name of the module.
        {
            return "North American F-86F";
        }

        public BitmapImage GetImage() //This returns the thumbnail of your module.
        {
            // A pack URI into the F86F assembly, so the thumbnail must be built into that assembly
            // as a resource.
            return new BitmapImage(new Uri(@"pack://application:,,,/F86F;component/UI/Thumbnail.png", UriKind.RelativeOrAbsolute));
        }

        public void ActivateModule()
        {
            // The result of read_settings is discarded, so a missing or unreadable ini file leaves
            // the mappings empty and the buttons showing their XAML labels, with no message.
            read_settings();
        }

        #endregion standard module functions

        //*******************************************************************************************
        //*******************************************************************************************

        #region joystick input

        private void JoystickAxisEvent(int JoystickIndex, string Axis, int State)
        {
            // When called from a joystick thread, CheckAccess is false and the else branch
            // re-invokes this same method on the UI thread, where this branch then runs.
            if (CheckAccess())
            {
                // Axis movement while no overlay is open is ignored.
                if (grd_assign_overlay.Height == 0) return;
                // add_joystick_axis succeeds only while the gun range overlay is open, so the text
                // always ends as the mapping's readable string; the reverse checkbox is unlocked
                // once an axis exists.
                if (add_joystick_axis(JoystickIndex, Axis, State))
                {
                    if (txt_assignment.Text == "[MOVE JOYSTICK AXIS]") txt_assignment.Text = ""; else txt_assignment.Text += "+";
					if (set_gun_range) { txt_assignment.Text = gun_range_mapping.GenerateHumanReadableString(); }
					cbx_assign_reverseaxis.IsEnabled = true;
                    btn_assign_save.IsEnabled = true;
                }
            }
            else
            {
                // Dispatcher.Invoke blocks the calling thread until the UI thread has run the
                // handler.
                Dispatcher.Invoke(DispatcherPriority.Normal, new del_void_int_string_int(JoystickAxisEvent), JoystickIndex, Axis, State);
            }
        }

        private void JoystickButtonEvent(int JoystickIndex, int ButtonIndex, bool Pressed)
        {
            // Releases are dropped before any thread switch, so only presses are marshalled and
            // bound.
            if (!Pressed) return;
            if (CheckAccess())
            {
                if (grd_assign_overlay.Height == 0) return;
                // add_joystick_event returns false when no key/button flag is set, for example
                // during axis assignment, so button presses there change nothing.
                if (add_joystick_event(JoystickIndex, ButtonIndex, Pressed))
                {
                    if (txt_assignment.Text == "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]") txt_assignment.Text = ""; else txt_assignment.Text += "+";
                    // Whichever flag is set, the text is replaced by that mapping's full readable
                    // string, so it reflects everything bound so far rather than just this press.
                    if (set_electrical_cage) { txt_assignment.Text = electrical_cage_mapping.GenerateHumanReadableString(); }
					if (set_gun_range_decrease) { txt_assignment.Text = gun_range_decrease_mapping.GenerateHumanReadableString(); }
					if (set_gun_range_increase) { txt_assignment.Text = gun_range_increase_mapping.GenerateHumanReadableString(); }
					if (set_radar_reject) { txt_assignment.Text = radar_reject_mapping.GenerateHumanReadableString(); }
                    btn_assign_save.IsEnabled = true;
                }
            }
            else
            {
                Dispatcher.Invoke(DispatcherPriority.Normal, new del_void_int_int_bool(JoystickButtonEvent), JoystickIndex, ButtonIndex, Pressed);
            }
        }

        #endregion joystick input

        //*******************************************************************************************
        //*******************************************************************************************

        #region mapping_handling

		private bool add_joystick_axis(int JSID, string AN, int state)
        {
			// The axis name AN is both stored in the mapping and used to look up the axis's
			// display name on joystick JSID.
			if (!set_gun_range) { return false; }
			return gun_range_mapping.AddAxis(DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceGuid, AN, DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceName, DRADEREX.InputMappingSystem.Joysticks[JSID].Axes[AN].Name);
        }

        private bool add_key(System.Windows.Input.Key key)
        {
			// Tested in the same order as the flags elsewhere; with no key flag set, including
			// during axis assignment, the key is not recorded and false is returned.
			if (set_electrical_cage) { return electrical_cage_mapping.AddKey(key); }
			if (set_gun_range_decrease) { return gun_range_decrease_mapping.AddKey(key); }
			if (set_gun_range_increase) { return gun_range_increase_mapping.AddKey(key); }
			if (set_radar_reject) { return radar_reject_mapping.AddKey(key); }
			return false;
        }

        private bool add_joystick_event(int JSID, int BID, bool pressed)
        {
			// Each branch passes the device instance GUID, the button index, and the device and
			// button display names, so the binding identifies the physical device and also has
			// text to show.
			if (set_electrical_cage) { return electrical_cage_mapping.AddEvent(DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceGuid, BID, DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceName, DRADEREX.InputMappingSystem.Joysticks[JSID].Buttons[BID].Name); }
			if (set_gun_range_decrease) { return gun_range_decrease_mapping.AddEvent(DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceGuid, BID, DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceName, DRADEREX.InputMappingSystem.Joysticks[JSID].Buttons[BID].Name); }
			if (set_gun_range_increase) { return gun_range_increase_mapping.AddEvent(DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceGuid, BID, DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceName, DRADEREX.InputMappingSystem.Joysticks[JSID].Buttons[BID].Name); }
			if (set_radar_reject) { return radar_reject_mapping.AddEvent(DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceGuid, BID, DRADEREX.InputMappingSystem.Joysticks[JSID].Device.Information.InstanceName, DRADEREX.InputMappingSystem.Joysticks[JSID].Buttons[BID].Name); }
			return false;
        }

        #endregion mapping_handling

        //*******************************************************************************************
        //*******************************************************************************************

        #region settings handling

        private bool write_settings()
        {
            try
            {
                // A relative folder, so the file is placed under the process's current working
                // directory.
                string folder = "Configurations";
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // Opening the path this way overwrites any existing file; all five entries are
                // rewritten each time as name=data lines that read_settings parses back.
                using (StreamWriter writer = new StreamWriter(folder + "\\F86F.ini"))
                {
                    writer.WriteLine("electrical_cage=" + electrical_cage_mapping.GenerateDataString());
                    writer.WriteLine("gun_range_decrease=" + gun_range_decrease_mapping.GenerateDataString());
                    writer.WriteLine("gun_range_increase=" + gun_range_increase_mapping.GenerateDataString());
                    writer.WriteLine("gun_range=" + gun_range_mapping.GenerateDataString());
                    writer.WriteLine("radar_reject=" + radar_reject_mapping.GenerateDataString());
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is reported in a message box with the full exception text and false
                // is returned; btn_save_Click ignores that result.
                System.Windows.MessageBox.Show("There was an error saving the settings file.\r\n\r\nException text:\r\n" + ex.ToString(), "I/O Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        private bool read_settings()
        {
            try
            {
                // ReadAllLines throws when the folder or file does not exist; the empty catch
                // below turns that into a false result.
                foreach (string line in File.ReadAllLines("Configurations\\F86F.ini"))
                {
                    // A value containing '=' yields more than two parts and the line is skipped,
                    // as is a line with an empty value: 'radar_reject=' leaves that mapping and
                    // its button label untouched.
                    string[] parts = line.Split('=');
                    if (parts.Length != 2 || parts[1] == "") continue;
                    // Unknown names fall through the switch silently; each known name loads its
                    // mapping and shows the readable text on its button.
                    switch (parts[0])
                    {
                        case "electrical_cage":
                            electrical_cage_mapping.LoadFromDataString(parts[1]);
                            btn_keyboardassignments_electrical_cage.Content = electrical_cage_mapping.GenerateHumanReadableString();
                            break;
                        case "gun_range_decrease":
                            gun_range_decrease_mapping.LoadFromDataString(parts[1]);
                            btn_keyboardassignments_gun_range_axis_decrease.Content = gun_range_decrease_mapping.GenerateHumanReadableString();
                            break;
                        case "gun_range_increase":
                            gun_range_increase_mapping.LoadFromDataString(parts[1]);
                            btn_keyboardassignments_gun_range_axis_increase.Content = gun_range_increase_mapping.GenerateHumanReadableString();
                            break;
                        case "radar_reject":
                            radar_reject_mapping.LoadFromDataString(parts[1]);
                            btn_keyboardassignments_radar_reject.Content = radar_reject_mapping.GenerateHumanReadableString();
                            break;
                        case "gun_range":
                            gun_range_mapping.LoadFromDataString(parts[1]);
                            btn_axisassignments_gun_range_axis.Content = gun_range_mapping.GenerateHumanReadableString();
                            break;
                    }
                }
                return true;
            }
            catch { }
            // Reached only after an exception; mappings loaded from lines before the failure keep
            // their new values.
            return false;
        }

        #endregion settings handling

        //*******************************************************************************************
        //*******************************************************************************************

        #region module controls_handling

        private void btn_keyboardassignments_electrical_cage_Click(object sender, RoutedEventArgs e)
        {
			// Opens the overlay for the electrical cage mapping; the reverse checkbox is hidden
			// because only the axis mapping uses it, and Save starts disabled until input changes
			// something.
			txt_assignlabel.Text = "Assign a Key";
            txt_assigninfo.Text = "Key combinations do not require keys to be hit simultaneously. Click save when you are finished.";
            (grd_assignkey.Resources["AssignKeyShow"] as Storyboard).Begin();
            cbx_assign_reverseaxis.Visibility = Visibility.Hidden;
            btn_assign_save.IsEnabled = false;
            if (electrical_cage_mapping.HasKeys() || electrical_cage_mapping.HasEvent()) txt_assignment.Text = electrical_cage_mapping.GenerateHumanReadableString(); else txt_assignment.Text = "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]";
            // Snapshot is taken before the flag is raised, so Cancel can reload the mapping
            // exactly as it was when the overlay opened.
            input_assignment_temp = electrical_cage_mapping.GenerateDataString();
            set_electrical_cage = true;
        }

        private void btn_axisassignments_gun_range_axis_Click(object sender, RoutedEventArgs e)
        {
			txt_assignlabel.Text = "Assign an Axis";
            txt_assigninfo.Text = "Only one axis may be assigned at once. Click save when you are finished.";
            (grd_assignkey.Resources["AssignKeyShow"] as Storyboard).Begin();
            cbx_assign_reverseaxis.Visibility = Visibility.Visible;
            btn_assign_save.IsEnabled = false;
            if (gun_range_mapping.HasAxis())
            {
                // Setting IsChecked here can fire the Checked or Unchecked handler, but
                // set_gun_range is still false until the end of this method, so those handlers
                // neither touch Reverse nor enable Save.
                cbx_assign_reverseaxis.IsChecked = gun_range_mapping.Reverse;
                cbx_assign_reverseaxis.IsEnabled = true;
                txt_assignment.Text = gun_range_mapping.GenerateHumanReadableString();
            }
            else
            {
                cbx_assign_reverseaxis.IsChecked = false;
                cbx_assign_reverseaxis.IsEnabled = false;
                txt_assignment.Text = "[MOVE JOYSTICK AXIS]";
            }
            input_assignment_temp = gun_range_mapping.GenerateDataString();
            set_gun_range = true;
        }

        /// <summary>
        /// Same overlay setup as the electrical cage handler, aimed at the gun range decrease
        /// mapping and its flag.
        /// </summary>
        private void btn_keyboardassignments_gun_range_axis_decrease_Click(object sender, RoutedEventArgs e)
        {
			txt_assignlabel.Text = "Assign a Key";
            txt_assigninfo.Text = "Key combinations do not require keys to be hit simultaneously. Click save when you are finished.";
            (grd_assignkey.Resources["AssignKeyShow"] as Storyboard).Begin();
            cbx_assign_reverseaxis.Visibility = Visibility.Hidden;
            btn_assign_save.IsEnabled = false;
            if (gun_range_decrease_mapping.HasKeys() || gun_range_decrease_mapping.HasEvent()) txt_assignment.Text = gun_range_decrease_mapping.GenerateHumanReadableString(); else txt_assignment.Text = "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]";
            input_assignment_temp = gun_range_decrease_mapping.GenerateDataString();
            set_gun_range_decrease = true;
        }

        /// <summary>
        /// Same overlay setup as the electrical cage handler, aimed at the gun range increase
        /// mapping and its flag.
        /// </summary>
        private void btn_keyboardassignments_gun_range_axis_increase_Click(object sender, RoutedEventArgs e)
        {
			txt_assignlabel.Text = "Assign a Key";
            txt_assigninfo.Text = "Key combinations do not require keys to be hit simultaneously. Click save when you are finished.";
            (grd_assignkey.Resources["AssignKeyShow"] as Storyboard).Begin();
            cbx_assign_reverseaxis.Visibility = Visibility.Hidden;
            btn_assign_save.IsEnabled = false;
            if (gun_range_increase_mapping.HasKeys() || gun_range_increase_mapping.HasEvent()) txt_assignment.Text = gun_range_increase_mapping.GenerateHumanReadableString(); else txt_assignment.Text = "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]";
            input_assignment_temp = gun_range_increase_mapping.GenerateDataString();
            set_gun_range_increase = true;
        }

        /// <summary>
        /// Same overlay setup as the electrical cage handler, aimed at the radar reject mapping and
        /// its flag.
        /// </summary>
        private void btn_keyboardassignments_radar_reject_Click(object sender, RoutedEventArgs e)
        {
			txt_assignlabel.Text = "Assign a Key";
            txt_assigninfo.Text = "Key combinations do not require keys to be hit simultaneously. Click save when you are finished.";
            (grd_assignkey.Resources["AssignKeyShow"] as Storyboard).Begin();
            cbx_assign_reverseaxis.Visibility = Visibility.Hidden;
            btn_assign_save.IsEnabled = false;
            if (radar_reject_mapping.HasKeys() || radar_reject_mapping.HasEvent()) txt_assignment.Text = radar_reject_mapping.GenerateHumanReadableString(); else txt_assignment.Text = "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]";
            input_assignment_temp = radar_reject_mapping.GenerateDataString();
            set_radar_reject = true;
        }

        private void btn_assign_clear_Click(object sender, RoutedEventArgs e)
        {
            // The placeholder depends on the open mapping: the axis prompt for gun range, the
            // key/button prompt otherwise.
            string unassigned = "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]";
			// Clearing changes the live mapping at once; Cancel can still undo it from the
			// snapshot.
			if (set_gun_range) { unassigned = "[MOVE JOYSTICK AXIS]"; gun_range_mapping.Clear(); }
			if (set_electrical_cage) { electrical_cage_mapping.Clear(); }
			if (set_gun_range_decrease) { gun_range_decrease_mapping.Clear(); }
			if (set_gun_range_increase) { gun_range_increase_mapping.Clear(); }
			if (set_radar_reject) { radar_reject_mapping.Clear(); }
            // Any Unchecked event this raises finds either no gun range flag or, after Clear, no
            // axis, so it changes nothing.
            cbx_assign_reverseaxis.IsEnabled = false;
            cbx_assign_reverseaxis.IsChecked = false;
            // Save becomes enabled only when the text was not already the placeholder; clearing a
            // mapping that was already unassigned leaves Save as it was.
            if (txt_assignment.Text != unassigned) btn_assign_save.IsEnabled = true;
            txt_assignment.Text = unassigned;
        }

        private void btn_assign_cancel_Click(object sender, RoutedEventArgs e)
        {
            (grd_assignkey.Resources["AssignKeyHide"] as Storyboard).Begin();
            // Reloads the snapshot into the one mapping being edited, undoing every edit made
            // while the overlay was open.
            if (set_gun_range) { gun_range_mapping.LoadFromDataString(input_assignment_temp); }
			if (set_electrical_cage) { electrical_cage_mapping.LoadFromDataString(input_assignment_temp); }
			if (set_gun_range_decrease) { gun_range_decrease_mapping.LoadFromDataString(input_assignment_temp); }
			if (set_gun_range_increase) { gun_range_increase_mapping.LoadFromDataString(input_assignment_temp); }
			if (set_radar_reject) { radar_reject_mapping.LoadFromDataString(input_assignment_temp); }
			// Lowering every flag ends the assignment, so later input no longer reaches any
			// mapping.
			input_assignment_temp = "";
            set_electrical_cage = false;
            set_gun_range_decrease = false;
            set_gun_range_increase = false;
            set_radar_reject = false;
            set_gun_range = false;
        }

        private void btn_assign_save_Click(object sender, RoutedEventArgs e)
        {
            (grd_assignkey.Resources["AssignKeyHide"] as Storyboard).Begin();
            // The input handlers already changed the mapping live, so saving only updates the
            // matching button label, showing '[Unassigned]' when it holds no binding; nothing
            // reaches disk until btn_save_Click.
            if (set_electrical_cage)
            {
                if (!electrical_cage_mapping.HasKeys() && !electrical_cage_mapping.HasEvent()) btn_keyboardassignments_electrical_cage.Content = "[Unassigned]"; else btn_keyboardassignments_electrical_cage.Content = electrical_cage_mapping.GenerateHumanReadableString();
            }
            else if (set_gun_range_decrease)
            {
                if (!gun_range_decrease_mapping.HasKeys() && !gun_range_decrease_mapping.HasEvent()) btn_keyboardassignments_gun_range_axis_decrease.Content = "[Unassigned]"; else btn_keyboardassignments_gun_range_axis_decrease.Content = gun_range_decrease_mapping.GenerateHumanReadableString();
            }
            else if (set_gun_range_increase)
            {
                if (!gun_range_increase_mapping.HasKeys() && !gun_range_increase_mapping.HasEvent()) btn_keyboardassignments_gun_range_axis_increase.Content = "[Unassigned]"; else btn_keyboardassignments_gun_range_axis_increase.Content = gun_range_increase_mapping.GenerateHumanReadableString();
            }
			else if (set_gun_range)
			{
				if (!gun_range_mapping.HasAxis()) btn_axisassignments_gun_range_axis.Content = "[Unassigned]"; else btn_axisassignments_gun_range_axis.Content = gun_range_mapping.GenerateHumanReadableString();
			}
			else if (set_radar_reject)
            {
                if (!radar_reject_mapping.HasKeys() && !radar_reject_mapping.HasEvent()) btn_keyboardassignments_radar_reject.Content = "[Unassigned]"; else btn_keyboardassignments_radar_reject.Content = radar_reject_mapping.GenerateHumanReadableString();
            }
            // All flags are lowered and the snapshot dropped, ending the assignment.
            set_electrical_cage = false;
            set_gun_range_decrease = false;
            set_gun_range_increase = false;
            set_gun_range = false;
            set_radar_reject = false;
            input_assignment_temp = "";
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            // Persists all five mappings at once; the boolean result is not used.
            write_settings();
        }
        #endregion module controls_handling

        //*******************************************************************************************
        //*******************************************************************************************

        #region keyboard handling

        private void ContentGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // While the overlay is open, every key is marked handled so it does not reach other
            // controls, whether or not it was recorded.
            if (grd_assign_overlay.Height != 0)
            {
                e.Handled = true;
                if (add_key(e.Key))
                {
                    // The first key replaces either placeholder and later ones are joined with
                    // '+', so two keys show as 'first+second'.
                    if (txt_assignment.Text == "[ENTER KEY COMBO/PRESS JOYSTICK BUTTON]" || txt_assignment.Text == "[MOVE JOYSTICK AXIS]") txt_assignment.Text = ""; else txt_assignment.Text += "+";
                    // The key's text comes from KeyToStringMap and ConvertVKeyToHumanReadableKey,
                    // unlike the joystick handlers, which replace the whole text with the
                    // mapping's readable string.
                    txt_assignment.Text += DRADEREX.InputMappingSystem.ConvertVKeyToHumanReadableKey(DRADEREX.InputMappingSystem.KeyToStringMap[e.Key]);
                    btn_assign_save.IsEnabled = true;
                }
            }
            else e.Handled = false;
		}

		#endregion keyboard handling

		//*******************************************************************************************
		//*******************************************************************************************

		#region axis checkboxes

		private void cbx_assign_reverseaxis_Checked(object sender, RoutedEventArgs e)
		{
			// Acts only when the gun range overlay is open with an axis bound; toggling reverse
			// counts as a change, so Save is enabled and the text refreshed.
			if (set_gun_range && gun_range_mapping.HasAxis())
			{
				gun_range_mapping.Reverse = true;
				btn_assign_save.IsEnabled = true;
				txt_assignment.Text = gun_range_mapping.GenerateHumanReadableString();
			}
		}

		private void cbx_assign_reverseaxis_Unchecked(object sender, RoutedEventArgs e)
		{
			// Mirror of the Checked handler, clearing Reverse under the same guard.
			if (set_gun_range && gun_range_mapping.HasAxis())
			{
				gun_range_mapping.Reverse = false;
				btn_assign_save.IsEnabled = true;
				txt_assignment.Text = gun_range_mapping.GenerateHumanReadableString();
			}
		}

		#endregion axis checkboxes
	}
}
