using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DalveBex {
    /// <summary>
    /// Starts the licence-activation dialog and holds the local paths and the service address it uses.
    /// </summary>
    public static class Program {
        /// <summary>
        /// The app's own folder under the user's application data, created when it is missing.
        /// </summary>
        public static string AppDataDir {
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalveBex")).FullName; }
        }

        public static string DataFilePath { get { return Path.Combine(AppDataDir, "data.json"); } }

        public static string LicenseFilePath { get { return Path.Combine(AppDataDir, "license.json"); } }

        public static string CloudApiUrl { get { return ConfigurationManager.AppSettings["CloudApiUrl"]; } }

        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ActivationForm(GetMachineId()));
        }

        /// <summary>
        /// Hex of a SHA-256 of the machine name: stable for this PC and 64 characters long.
        /// </summary>
        public static string GetMachineId() {
            using (SHA256 sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "");
            }
        }

        public static void SaveLocalLicense(Dictionary<string, object> license) {
            File.WriteAllText(LicenseFilePath, new JavaScriptSerializer().Serialize(license), Encoding.UTF8);
        }
    }
}
