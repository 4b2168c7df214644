using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Windows.Forms;

    class FindDevicesForm : Form
    {
        // Public fields
        public string sDriveLetter;
        public string sFirewireID;
        
        // Private fields
        string sVerb;
        Button buOK, buCancel;
        ComboBox cbDriveChoices;
        Hashtable Drives = new Hashtable();

        public FindDevicesForm()
        {
            KeyPreview = true;
            // KeyPreview lets Enter and Escape reach the form even while the combo box has focus.
            this.KeyDown += new KeyEventHandler(iPodFindDevice_KeyDown);
            // Create a new hashtable.
            Drives = new Hashtable();
        }

        void iPodFindDevice_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.KeyCode == Keys.Return)
            {
                // Enter is only meaningful while the chooser is shown; before ChooseIPod builds
                // the combo box, cbDriveChoices is null.
                buOK_Click(sender, e);
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                buCancel_Click(sender, e);
                return;
            }
        }

        /// <summary>
        /// Get a list of all of the iPod drives 
        /// </summary>
        public void GetIPodList(object sender, DoWorkEventArgs e)
        {
            // Must be run from a BackgroundWorker with progress reporting enabled, since
            // ReportProgress is called on it unconditionally.
            BackgroundWorker bw = sender as BackgroundWorker;

            // The verb is optional; when null the chooser label falls back to a plain prompt.
            sVerb = e.Argument as string;

            int progress = 0;

            try
            {
                //WMI selection
                ManagementObjectCollection mReturn = (new
                       ManagementObjectSearcher("SELECT * from Win32_DiskDrive WHERE InterfaceType='USB'")).Get();

                // find devices with Apple in name
                foreach (ManagementObject mDrive in mReturn)
                {
                    progress += 1;
                    // Percentage of USB disks scanned so far; with 3 disks this reports 33, 66,
                    // 100. The loop only runs when Count is at least 1, so the division never sees
                    // zero.
                    bw.ReportProgress(progress * 100 / mReturn.Count);
                    if (((string)mDrive["Model"]).Contains("Apple"))
                    {
                        // find partition information
                        ManagementObjectCollection mPartition = (new ManagementObjectSearcher(
                            "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + mDrive["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition")).Get();

                        foreach (ManagementObject mPart in mPartition)
                        {
                            // get logical disk information
                            ManagementObjectCollection mLogical = (new ManagementObjectSearcher(
                                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + mPart["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition")).Get();

                            // add each logical drive with its device ID
                            foreach (ManagementObject mLogDisk in mLogical)
                            {
                                // A logical disk reached through more than one partition or disk
                                // would throw on a duplicate Hashtable key; the first ID found is
                                // kept.
                                if (!Drives.ContainsKey(mLogDisk["Name"]))
                                {
                                    Drives.Add(mLogDisk["Name"], GetFirewireID(mDrive));
                                }
                            }
                        }
                    }
                }

                // Again look for Dokan drives
                mReturn = (new ManagementObjectSearcher("SELECT * from Win32_LogicalDisk where FileSystem='DOKAN'")).Get();

                // keep drives that hold an iTunes_Control folder
                foreach (ManagementObject mLogDrive in mReturn)
                {
                    try
                    {
                        // Virtual drives count only if they hold an iTunes_Control folder at the
                        // root or under var\mobile\Media. A drive that cannot be read is skipped,
                        // not treated as an error.
                        if (!System.IO.Directory.Exists(mLogDrive["DeviceID"] + "\\iTunes_Control") &&
                           !System.IO.Directory.Exists(mLogDrive["DeviceID"] + "\\var\\mobile\\Media\\iTunes_Control"))
                            continue;
                    }
                    catch { continue; }

                    if (!Drives.ContainsKey(mLogDrive["DeviceID"]))
                    {
                        // Virtual drives have no disk behind them, so they are stored with an
                        // empty ID.
                        Drives.Add(mLogDrive["DeviceID"], "");
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
            }
            finally
            {
                // Resets progress to 0 even after a failure, and the form is always handed back as
                // the result so the caller can still call ChooseIPod with whatever was found
                // before the error.
                bw.ReportProgress(0);
                e.Result = this;
            }
        }


        /// <summary>
        /// Present a drive chooser if multiple iPods are attached 
        /// </summary>
        public DialogResult ChooseIPod()
        {
            // If no iPod drives were detected return to the UI.
            if (Drives.Count == 0)
            {
                // No means nothing was found; the Yes result from the single-drive branch means
                // the public fields are set without showing the dialog.
                return DialogResult.No;
            }
            else if (Drives.Count == 1)
            {
                // Use this drive
                foreach (object oKey in Drives.Keys)
                {
                    sDriveLetter = (string)oKey;
                    // Only one key exists here, so the loop just reads it out of the Hashtable.
                    sFirewireID = (string)Drives[oKey];
                }
                return DialogResult.Yes;
            }
            else
            {
                //Dialog box setup
                this.ControlBox = false;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.ShowInTaskbar = false;
                this.FormClosing += new FormClosingEventHandler(iPodFindDevice_FormClosing);
                this.Width = 250;
                this.Height = 130;
                this.Text = Constants.ApplicationName;

                // Explain.
                Label lLabel = new Label
                {
                    Location = new Point(12, 10),
                    Size = new Size(200, 15)
                };
                if (sVerb != null)
                    lLabel.Text = "Choose an iPod to " + sVerb + ":";
                else
                    lLabel.Text = "Choose an iPod";

                // Put up OK, Cancel buttons.
                buOK = new Button
                {
                    Location = new Point(50, 62),
                    Text = "OK"
                };
                buOK.Click += new System.EventHandler(buOK_Click);

                buCancel = new Button
                {
                    Location = new Point(135, 62),
                    Text = "Cancel"
                };
                buCancel.Click += new System.EventHandler(buCancel_Click);


                // Create a new combobox
                cbDriveChoices = new ComboBox
                {
                    Location = new Point(10, 30),
                    Width = this.ClientSize.Width - 20,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };


                foreach (object oKey in Drives.Keys)
                {
                    // DriveInfo takes only the first letter of the key; reading TotalSize or
                    // VolumeLabel on a drive that went away meanwhile throws, and nothing here
                    // catches it.
                    System.IO.DriveInfo dThisDrive = new System.IO.DriveInfo(((string)oKey).Substring(0, 1));

                    cbDriveChoices.Items.Add((string)oKey + " [" + (dThisDrive.TotalSize / 1024d / 1024d / 1024d).ToString("N2") +
                        " GB] \"" + dThisDrive.VolumeLabel + "\"");
                }

                // Now sort list to be nicely order
                System.Collections.ArrayList oArray = System.Collections.ArrayList.Adapter(cbDriveChoices.Items);
                // Sorting through the adapter reorders the combo items in place, so they appear in
                // drive-letter order; SelectedIndex must be set afterwards or the selection would
                // point at a moved item.
                oArray.Sort();
                // At least two drives exist in this branch, so index 0 is always valid and OK
                // never sees a null selection.
                cbDriveChoices.SelectedIndex = 0;

                // Add the controls.
                this.Controls.AddRange(new System.Windows.Forms.Control[] { lLabel, cbDriveChoices, buOK, buCancel });

                return ShowDialog();
            }
        }

        /// <summary>
        /// finds the USB ID from a WMI drive object, this is what is used inside
        /// itunes as the IPod ID, the sixteen digit number ie: 0A27001E5DA388F8 
        /// </summary>
        /// <param name="Drive">WMI DiskDrive Object</param>
        /// <returns>16 digit number</returns>
        string GetFirewireID(ManagementObject Drive)
        {
            string PnpDeviceID = (string)Drive["PNPDeviceID"];
            if (PnpDeviceID == null)
                return "";
            // Keeps only the text after the last backslash of the PNP device ID; with no
            // backslash, LastIndexOf gives -1 and the whole string is kept.
            PnpDeviceID = PnpDeviceID.Substring(PnpDeviceID.LastIndexOf("\\") + 1);
            // Drops the last two characters of the final PNP segment, so "...\0A27001E5DA388F8&0"
            // becomes "0A27001E5DA388F8". A segment shorter than two characters throws here.
            PnpDeviceID = PnpDeviceID.Substring(0, PnpDeviceID.Length - 2);
            return PnpDeviceID;
        }

        /// <summary>
        /// Called when the user presses OK.  Stores the chosen IPod Drive Letter in a variable.
        /// </summary>
        void buOK_Click(
            System.Object sender, System.EventArgs e)
        {
            // For every drive found, check to see if the name selected
            // by the user in the dropdown matches the drive.
            foreach (object oKey in Drives.Keys)
            {
                // Items read as "E: [x GB] "label"", so matching on the key prefix maps the sorted
                // display text back to its drive key. The loop does not break, so the last
                // matching key wins.
                if (((string)cbDriveChoices.SelectedItem).StartsWith((string)oKey))
                {
                    sDriveLetter = (string)oKey;
                    sFirewireID = (string)Drives[oKey];
                }
            }
            this.DialogResult = DialogResult.Yes;
        }

        /// <summary>
        /// Called when the user presses cancel.  Returns to the main UI.
        /// </summary>
        void buCancel_Click(
            System.Object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.No;
        }

        void iPodFindDevice_FormClosing(object sender, System.EventArgs e)
        {
            // Closing the form by any path other than OK is reported as No, so callers only ever
            // see Yes or No.
            if (this.DialogResult != DialogResult.Yes)
                this.DialogResult = DialogResult.No;
        }
    }
