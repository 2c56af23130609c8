using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace KonicaScanPro
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // MainForm.RunElevatedHelper starts this program elevated with
            // --apply-windows <request.xml> <result.xml>; it opens no window.
            if (args.Length >= 3 && args[0] == "--apply-windows")
            {
                SetupRequest req;
                using (FileStream fs = File.OpenRead(args[1]))
                {
                    req = (SetupRequest)new XmlSerializer(typeof(SetupRequest)).Deserialize(fs);
                }
                OperationResult result = WindowsSetupService.ApplyWindowsSideSetup(req, null);
                using (FileStream fs = File.Create(args[2]))
                {
                    new XmlSerializer(typeof(OperationResult)).Serialize(fs, result);
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The auto-start entry (WindowsSetupService.SetAutoStart) passes --minimized.
            Application.Run(new MainForm(startMinimized: args.Contains("--minimized")));
        }
    }
}
