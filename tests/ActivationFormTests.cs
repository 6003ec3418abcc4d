/*
 * Drives ActivationForm through its private controls, found by reflection, by filling the text
 * boxes, clicking buttons and reading the status label. A local HttpListener on the port of
 * Program.CloudApiUrl answers each activation request with a queued refusal and keeps every
 * request body for the assertions. Tests run one at a time because they share that port,
 * AppDataDir and the process-wide PATH. The install tests change PATH before clicking and use a
 * timer to close the modal box that the click opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The dialogs share one display, one AppDataDir and the service's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalveBex.Tests {
    public class ActivationFormTests {
        /// <summary>
        /// AssertButtonRestored compares the button caption with this text, so it must match the
        /// form's idle caption exactly.
        /// </summary>
        private const string ActivateText = "Activate & Open ZaltaRio POS";

        /// <summary>
        /// The dialog as Program.Main builds it, shown, since Mono's PerformClick needs a shown form.
        /// </summary>
        private static ActivationForm Start() {
            // This is the same id that later tests compare against the machine_id sent in the
            // request.
            ActivationForm form = new ActivationForm(Program.GetMachineId());
            form.Show();
            return form;
        }

        /// <summary>
        /// A field that is not found makes GetField return null, and the call then throws
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(ActivationForm form, string name) {
            return (T)typeof(ActivationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Activate(ActivationForm form, string email, string key) {
            Field<TextBox>(form, "_txtEmail").Text = email;
            Field<TextBox>(form, "_txtKey").Text = key;
            // The status is read right after this call, so the tests rely on the click handler
            // finishing its request before PerformClick returns.
            Field<Button>(form, "_btnActivate").PerformClick();
        }

        private static string Status(ActivationForm form) {
            return Field<Label>(form, "_lblStatus").Text;
        }

        private static void AssertButtonRestored(ActivationForm form) {
            Button button = Field<Button>(form, "_btnActivate");
            Assert.True(button.Enabled);
            Assert.Equal(ActivateText, button.Text);
        }

        private static string Refusal(string code, string message) {
            // Builds JSON such as {"success":false,"code":"INVALID_LICENSE","message":"Sent."},
            // the refusal shape the form reads.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "success", false }, { "code", code }, { "message", message } });
        }

        /// <summary>
        /// Listens at CloudApiUrl and answers each request with the next of the given refusals.
        /// </summary>
        private sealed class Service : IDisposable {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<string> Bodies = new List<string>();

            public Service(params string[] answers) {
                _listener.Prefixes.Add(new Uri(Program.CloudApiUrl).GetLeftPart(UriPartial.Authority) + "/");
                _listener.Start();
                // Serves exactly one request per given answer, in order, and then the thread ends.
                new Thread(() => {
                    try {
                        foreach (string answer in answers) {
                            // GetContext blocks until a request arrives. Dispose closing the
                            // listener makes it throw, which the catch below absorbs.
                            HttpListenerContext context = _listener.GetContext();
                            using (StreamReader reader = new StreamReader(context.Request.InputStream)) {
                                Bodies.Add(reader.ReadToEnd());
                            }
                            byte[] reply = Encoding.UTF8.GetBytes(answer);
                            context.Response.ContentType = "application/json";
                            context.Response.OutputStream.Write(reply, 0, reply.Length);
                            // Closing the response completes the reply, so the form's request call
                            // can return.
                            context.Response.Close();
                        }
                    } catch (Exception) {
                        // The listener was closed by Dispose.
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() {
                // Frees the port for the next test and ends a thread still waiting in GetContext.
                _listener.Close();
            }
        }

        [Fact]
        public void StartedDialogShowsThisPcNameAndMachineId() {
            string machineId = Program.GetMachineId();
            // The id must be stable, since the label and the request body are checked against
            // fresh calls.
            Assert.Equal(machineId, Program.GetMachineId());
            using (ActivationForm form = Start()) {
                // Only the first 12 characters of the id are shown, followed by "...".
                Assert.Contains(form.Controls.Cast<Control>(), control => control.Text == "PC: " + Environment.MachineName + "   |   ID: " + machineId.Substring(0, 12) + "...");
            }
        }

        [Theory]
        [InlineData("", "SCSC-1111-2222-3333")]
        [InlineData("owner@shop.example", "   ")]
        public void BlankFieldIsRefusedAndNothingIsSent(string email, string key) {
            // A service is running, so a request sent by mistake would show up in Bodies instead
            // of failing as a connection error.
            using (Service service = new Service(Refusal("INVALID_LICENSE", "Sent.")))
            using (ActivationForm form = Start()) {
                Activate(form, email, key);
                Assert.Equal("Please enter both Email ID and License Key.", Status(form));
                // An empty Bodies shows that the blank check happens before any request. The
                // second case shows that a key made only of spaces counts as blank.
                Assert.Empty(service.Bodies);
            }
        }

        [Fact]
        public void SavedLicenceReadsBackFromAppDataDir() {
            Program.SaveLocalLicense(new Dictionary<string, object> { { "email", "owner@shop.example" }, { "license_key", "SCSC-1111-2222-3333" }, { "max_devices", 2 } });
            Assert.Equal(Program.AppDataDir, Path.GetDirectoryName(Program.LicenseFilePath));
            Dictionary<string, object> saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Program.LicenseFilePath));
            Assert.Equal("owner@shop.example", saved["email"]);
            Assert.Equal("SCSC-1111-2222-3333", saved["license_key"]);
            Assert.Equal(2, saved["max_devices"]);
        }

        [Fact]
        public void RefusalShowsTheServiceMessageAndSendsTheNormalisedRequest() {
            using (Service service = new Service(Refusal("INVALID_LICENSE", "No licence matches.")))
            using (ActivationForm form = Start()) {
                // The input is padded and in mixed case. The request must carry the email trimmed
                // and lower-cased and the key trimmed and upper-cased.
                Activate(form, " Owner@Shop.Example ", " scsc-1111-2222-3333 ");
                Assert.Equal("No licence matches.", Status(form));
                AssertButtonRestored(form);
                Assert.False(Field<Panel>(form, "_limitPanel").Visible);
                // A refusal leaves ActivatedLicense unset.
                Assert.Null(form.ActivatedLicense);
                Dictionary<string, object> sent = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(service.Bodies.Single());
                Assert.Equal("activate_license", sent["action"]);
                Assert.Equal("owner@shop.example", sent["email"]);
                Assert.Equal("SCSC-1111-2222-3333", sent["license_key"]);
                Assert.Equal(Program.GetMachineId(), sent["machine_id"]);
            }
        }

        [Fact]
        public void DeviceLimitShowsThePanelUntilTheNextRefusal() {
            // The first click receives DEVICE_LIMIT_REACHED and the second receives
            // INVALID_LICENSE.
            using (new Service(Refusal("DEVICE_LIMIT_REACHED", "Limit reached."), Refusal("INVALID_LICENSE", "No licence matches.")))
            using (ActivationForm form = Start()) {
                Activate(form, "owner@shop.example", "SCSC-1111-2222-3333");
                Assert.True(Field<Panel>(form, "_limitPanel").Visible);
                // Clicks again with the text already in the boxes, so the second queued answer is
                // the one shown.
                Field<Button>(form, "_btnActivate").PerformClick();
                Assert.Equal("No licence matches.", Status(form));
                Assert.False(Field<Panel>(form, "_limitPanel").Visible);
            }
        }

        [Fact]
        public void NoServiceShowsConnectionErrorAndRestoresTheButton() {
            // No Service is running here, so the request fails and the status gets the "Connection
            // error: " prefix.
            using (ActivationForm form = Start()) {
                Activate(form, "owner@shop.example", "SCSC-1111-2222-3333");
                Assert.StartsWith("Connection error: ", Status(form));
                AssertButtonRestored(form);
            }
        }

        /// <summary>
        /// Clicks the install button with PATH set as given, closes the modal box that opens and
        /// returns its caption.
        /// </summary>
        private static string ClickInstall(string path) {
            // PATH is restored in the finally block, so later tests see the original value even if
            // the click throws.
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            string caption = null;
            Environment.SetEnvironmentVariable("PATH", path);
            try {
                using (ActivationForm form = Start())
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 100 }) {
                    timer.Tick += delegate(object s, EventArgs e) {
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                        if (box != null) {
                            caption = box.Text;
                            box.Close();
                        }
                    };
                    timer.Start();
                    Field<Button>(form, "_btnInstallShortcut").PerformClick();
                }
            } finally {
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
            return caption;
        }

        [Fact]
        public void InstallCopiesTheExecutableAndLeavesTheShortcutOnTheDesktop() {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until it reaches a folder that contains "stubs".
            while (!Directory.Exists(Path.Combine(root, "stubs"))) {
                root = Path.GetDirectoryName(root);
            }
            string exe = Path.Combine(Program.AppDataDir, "DalveBex.exe");
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZaltaRio POS.lnk");
            // Removes earlier copies so the checks below prove that this click created both files.
            File.Delete(exe);
            File.Delete(shortcut);

            // Putting stubs first on PATH makes its entries win over anything of the same name.
            // "Installed" is the caption of the success box.
            Assert.Equal("Installed", ClickInstall(Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")));
            // The installed file must match the running executable byte for byte.
            Assert.Equal(File.ReadAllBytes(Process.GetCurrentProcess().MainModule.FileName), File.ReadAllBytes(exe));
            // The .lnk is read as plain text lines, so the checks expect key=value lines naming
            // the copied exe and AppDataDir.
            string[] lines = File.ReadAllLines(shortcut);
            Assert.Contains("TargetPath=" + exe, lines);
            Assert.Contains("WorkingDirectory=" + Program.AppDataDir, lines);
        }

        [Fact]
        public void InstallWithoutPowerShellShowsTheErrorBox() {
            // With PATH set to just the temp folder, PowerShell can't be found and the click shows
            // a box captioned "Error".
            Assert.Equal("Error", ClickInstall(Path.GetTempPath()));
        }
    }
}
