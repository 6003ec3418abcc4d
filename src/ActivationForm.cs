/*
 * Shows a dialog that activates a license key against a cloud API for this machine and can also
 * install the running executable with a desktop shortcut. The constructor builds a fixed layout
 * and wires two handlers. The activate handler posts email, key and machine ID as JSON, and on
 * success saves the license locally and may write a data file. It then exposes the saved license
 * through ActivatedLicense and closes with DialogResult.OK. On a device-limit refusal it shows a
 * hidden panel whose buttons reuse the email and key from the last attempt.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.IO;

namespace DalveBex {
    public class ActivationForm : Form {
        /// <summary>
        /// Identifies this PC: it is sent with every activation request and copied into the saved
        /// license record.
        /// </summary>
        private readonly string _machineId;
        private TextBox _txtEmail;
        private TextBox _txtKey;
        private Button _btnActivate;
        private Button _btnInstallShortcut;
        private Label _lblStatus;
        private Panel _limitPanel;
        /// <summary>
        /// Hold the normalized key and email of the most recent attempt so the reset button's
        /// message matches what was just refused; both stay empty until the first attempt passes
        /// the empty-field check.
        /// </summary>
        private string _lastKey = "";
        private string _lastEmail = "";

        /// <summary>
        /// Non-null only after a successful activation, set just before the form closes with
        /// DialogResult.OK, so callers should read it only when ShowDialog returns OK.
        /// </summary>
        public Dictionary<string, object> ActivatedLicense { get; private set; }

        /// <summary>
        /// machineId must be non-null and at least 12 characters long, because the PC label shows
        /// its first 12 characters through Substring, which throws otherwise.
        /// </summary>
        public ActivationForm(string machineId) {
            _machineId = machineId;
            // Extracting the icon from the executable can fail, so any error is swallowed and the
            // form keeps its default icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch {}
            this.Text = "ZaltaRio POS Pro - License Activation";
            Size = new Size(480, 440);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new System.Drawing.Font("Segoe UI", 9.5f);

            // Header Panel
            Panel header = new Panel() {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = Color.FromArgb(49, 46, 129)
            };
            Label lblTitle = new Label() {
                Text = "ZaltaRio POS Pro (Offline Desktop)",
                ForeColor = Color.White,
                Font = new System.Drawing.Font("Segoe UI", 13f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 14)
            };
            Label lblSub = new Label() {
                Text = "Enter your Registered Email & License Key to Activate",
                ForeColor = Color.FromArgb(199, 210, 254),
                Font = new System.Drawing.Font("Segoe UI", 9f),
                AutoSize = true,
                Location = new Point(22, 42)
            };
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            this.Controls.Add(header);

            // PC ID
            Label lblPC = new Label() {
                Text = "PC: " + System.Environment.MachineName + "   |   ID: " + machineId.Substring(0, 12) + "...",
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(22, 88),
                AutoSize = true
            };
            this.Controls.Add(lblPC);

            // Email TextBox
            Label lblEmail = new Label() { Text = "Registered Email ID *", Location = new Point(22, 116), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold) };
            _txtEmail = new TextBox() { Location = new Point(22, 138), Width = 418, Font = new System.Drawing.Font("Segoe UI", 10.5f) };
            this.Controls.Add(lblEmail);
            this.Controls.Add(_txtEmail);

            // Key TextBox
            Label lblKey = new Label() { Text = "License Key (SCSC-XXXX-XXXX-XXXX) *", Location = new Point(22, 174), AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold) };
            // Upper casing only affects what is typed; the activate handler still applies
            // ToUpperInvariant to the key before sending it.
            _txtKey = new TextBox() {
                Location = new Point(22, 196),
                Width = 418,
                Font = new System.Drawing.Font("Consolas", 11.5f, FontStyle.Bold),
                CharacterCasing = CharacterCasing.Upper
            };
            this.Controls.Add(lblKey);
            this.Controls.Add(_txtKey);

            // Activate Button
            _btnActivate = new Button() {
                Text = "Activate & Open ZaltaRio POS",
                Location = new Point(22, 238),
                Size = new Size(418, 40),
                BackColor = Color.FromArgb(22, 163, 74),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnActivate.FlatAppearance.BorderSize = 0;
            _btnActivate.Click += new EventHandler(BtnActivate_Click);
            this.Controls.Add(_btnActivate);

            // Install Shortcut Button
            _btnInstallShortcut = new Button() {
                Text = "Create Desktop Shortcut (Install App)",
                Location = new Point(22, 286),
                Size = new Size(418, 32),
                BackColor = Color.FromArgb(224, 231, 255),
                ForeColor = Color.FromArgb(49, 46, 129),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnInstallShortcut.FlatAppearance.BorderSize = 0;
            _btnInstallShortcut.Click += new EventHandler(BtnInstallShortcut_Click);
            this.Controls.Add(_btnInstallShortcut);

            // Status Label
            _lblStatus = new Label() {
                Location = new Point(22, 326),
                Size = new Size(418, 36),
                ForeColor = Color.FromArgb(185, 28, 28),
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            this.Controls.Add(_lblStatus);

            // Dual PC Limit Options Panel (Hidden initially)
            _limitPanel = new Panel() { Location = new Point(22, 364), Size = new Size(418, 34), Visible = false };
            // The panel holding this button and the reset button stays hidden until the server
            // answers with code DEVICE_LIMIT_REACHED, and each new attempt hides it again.
            Button btnUnlock = new Button() {
                Text = "Unlock Dual PC (Pay ₹299)",
                Size = new Size(204, 30),
                Location = new Point(0, 0),
                BackColor = Color.FromArgb(245, 158, 11),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnUnlock.FlatAppearance.BorderSize = 0;
            btnUnlock.Click += delegate(Object s, EventArgs e) { System.Diagnostics.Process.Start("https://vendor.example/pos.html"); };

            Button btnReset = new Button() {
                Text = "Admin Device Reset (WhatsApp)",
                Size = new Size(204, 30),
                Location = new Point(214, 0),
                BackColor = Color.FromArgb(37, 211, 102),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            btnReset.FlatAppearance.BorderSize = 0;
            btnReset.Click += delegate(Object s, EventArgs e) {
                // Uses _lastKey and _lastEmail, not the current text boxes, so edits made after
                // the refusal don't alter the request; EscapeDataString percent-encodes spaces,
                // parentheses and the @ so the text survives as a single query value.
                string msg = Uri.EscapeDataString("Hello Admin, please reset bound PC for POS License Key: " + _lastKey + " (Email: " + _lastEmail + ")");
                System.Diagnostics.Process.Start("https://wa.me/910000000000?text=" + msg);
            };

            _limitPanel.Controls.Add(btnUnlock);
            _limitPanel.Controls.Add(btnReset);
            this.Controls.Add(_limitPanel);
        }

        /// <summary>
        /// Copies the running executable into Program.AppDataDir as DalveBex.exe, then has
        /// PowerShell create a desktop .lnk pointing at that copy, with the same folder as its
        /// working directory.
        /// </summary>
        private void BtnInstallShortcut_Click(object sender, EventArgs e) {
            try {
                string currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string destExe = System.IO.Path.Combine(Program.AppDataDir, "DalveBex.exe");
                // The copy is skipped when the app already runs from the target path; the
                // case-insensitive compare matches Windows paths that differ only in letter case.
                // Otherwise an existing copy is overwritten.
                if (!string.Equals(currentExe, destExe, StringComparison.OrdinalIgnoreCase)) {
                    System.IO.File.Copy(currentExe, destExe, true);
                }
                string desktopLnk = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZaltaRio POS.lnk");
                // Each path goes inside a PowerShell single-quoted string, where a literal quote
                // is written by doubling it, so a folder such as O'Brien becomes O''Brien.
                string psCmd = "$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut('" + desktopLnk.Replace("'", "''") + "'); $s.TargetPath = '" + destExe.Replace("'", "''") + "'; $s.WorkingDirectory = '" + Program.AppDataDir.Replace("'", "''") + "'; $s.Description = 'ZaltaRio POS Offline App'; $s.Save();";
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + psCmd + "\"") {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // WaitForExit blocks the UI thread until PowerShell finishes, so the success box
                // appears only after the shortcut attempt is complete.
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi)) {
                    p.WaitForExit();
                    // A non-zero exit means PowerShell did not save the shortcut, so the catch
                    // below reports it instead of the success box.
                    if (p.ExitCode != 0) {
                        throw new Exception("PowerShell exited with code " + p.ExitCode + ".");
                    }
                }
                MessageBox.Show("Desktop Shortcut 'ZaltaRio POS' created successfully!\nInstalled to: " + destExe, "Installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                MessageBox.Show("Shortcut error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs the whole request synchronously on the UI thread: validate input, lock the button,
        /// post JSON, then save the license and close on success, or show the server's message on
        /// failure.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e) {
            // Email is lowercased and the key uppercased, so differently cased input produces
            // identical requests and the same reset message.
            string email = (_txtEmail.Text ?? "").Trim().ToLowerInvariant();
            string key = (_txtKey.Text ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key)) {
                _lblStatus.Text = "Please enter both Email ID and License Key.";
                return;
            }

            _lastEmail = email;
            _lastKey = key;

            // Disabling the button prevents a second click while the call runs; DoEvents lets the
            // changed text and cleared status paint before UploadString blocks the thread.
            _btnActivate.Enabled = false;
            _btnActivate.Text = "Verifying License...";
            _lblStatus.Text = "";
            _limitPanel.Visible = false;
            Application.DoEvents();

            try {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // Raises the serializer's size limit to 50 MiB (50 × 1024 × 1024 = 52428800),
                // since a successful response can carry the user's full data payload.
                ser.MaxJsonLength = 52428800;
                Dictionary<string, object> reqData = new Dictionary<string, object>() {
                    { "action", "activate_license" },
                    { "email", email },
                    { "license_key", key },
                    { "machine_id", _machineId },
                    { "pc_name", System.Environment.MachineName }
                };

                using (System.Net.WebClient client = new System.Net.WebClient()) {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // UploadString throws WebException on network failure or an HTTP error status,
                    // which the outer catch reports.
                    string resText = client.UploadString(Program.CloudApiUrl, "POST", ser.Serialize(reqData));
                    
                    Dictionary<string, object> resObj = ser.Deserialize<Dictionary<string, object>>(resText);
                    // Success needs a non-null object containing a "success" value that
                    // Convert.ToBoolean turns into true; a missing key counts as failure, not an
                    // exception.
                    bool isSuccess = resObj != null && resObj.ContainsKey("success") && Convert.ToBoolean(resObj["success"]);

                    if (isSuccess && resObj.ContainsKey("user")) {
                        // The user and subscription entries are cast straight to dictionaries, so
                        // any other shape throws and is reported through the catch as a connection
                        // error.
                        Dictionary<string, object> user = (Dictionary<string, object>)resObj["user"];
                        Dictionary<string, object> sub = (user.ContainsKey("subscription") ? (Dictionary<string, object>)user["subscription"] : null);
                        string expiryDate = (sub != null && sub.ContainsKey("expiryDate") ? Convert.ToString(sub["expiryDate"]) : "");

                        Dictionary<string, object> localMeta = new Dictionary<string, object>();
                        // email and license_key are read without ContainsKey, so a user object
                        // missing either throws KeyNotFoundException before anything is saved.
                        localMeta["email"] = user["email"];
                        localMeta["name"] = user.ContainsKey("name") ? user["name"] : "";
                        localMeta["shop_name"] = user.ContainsKey("shopName") ? user["shopName"] : "";
                        localMeta["license_key"] = user["license_key"];
                        localMeta["machine_id"] = _machineId;
                        localMeta["expiry_date"] = expiryDate;
                        // Defaults apply when the server omits these fields: one allowed device
                        // and an empty bound-device list.
                        localMeta["max_devices"] = user.ContainsKey("max_devices") ? user["max_devices"] : 1;
                        localMeta["bound_devices"] = user.ContainsKey("bound_devices") ? user["bound_devices"] : new object[0];
                        localMeta["subscription"] = sub;

                        // The license is saved before the optional data file is written, so a
                        // failed data write still leaves the license stored, although the form
                        // then stays open showing the error.
                        Program.SaveLocalLicense(localMeta);

                        // Writes the data file only when the response carries non-null data,
                        // wrapping it with the email and subscription; otherwise any existing file
                        // is left untouched.
                        if (user.ContainsKey("data") && user["data"] != null) {
                            Dictionary<string, object> cloudData = new Dictionary<string, object>();
                            cloudData["email"] = user["email"];
                            cloudData["data"] = user["data"];
                            cloudData["subscription"] = sub;
                            System.IO.File.WriteAllText(Program.DataFilePath, ser.Serialize(cloudData), System.Text.Encoding.UTF8);
                        }

                        // Setting DialogResult before Close makes a ShowDialog caller receive OK
                        // together with the saved metadata.
                        ActivatedLicense = localMeta;
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                        Close();
                    } else {
                        // Missing code or message entries fall back to an empty reason and a
                        // generic text, so a null or empty response still shows "Activation
                        // failed.".
                        string reason = (resObj != null && resObj.ContainsKey("code") ? Convert.ToString(resObj["code"]) : "");
                        string msg = (resObj != null && resObj.ContainsKey("message") ? Convert.ToString(resObj["message"]) : "Activation failed.");
                        _lblStatus.Text = msg;
                        // Only this exact code reveals the unlock and reset options; any other
                        // refusal just shows the message.
                        if (reason == "DEVICE_LIMIT_REACHED") {
                            _limitPanel.Visible = true;
                        }
                    }
                }
            } catch (Exception ex) {
                // Deserialization, cast, lookup and file errors all land here, so the label shows
                // "Connection error" for them as well as for network failures.
                _lblStatus.Text = "Connection error: " + ex.Message;
            } finally {
                // Runs on every path, including after Close on success, so the button is usable
                // again whenever the form stays open.
                _btnActivate.Enabled = true;
                _btnActivate.Text = "Activate & Open ZaltaRio POS";
            }
        }
    }
}
