using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace mitetia_tray
{
    /// <summary>
    /// The tray executable's start: opens the tool window or service named by the first argument.
    /// </summary>
    [StandardModule]
    internal sealed class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string part = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            Application.EnableVisualStyles();
            switch (part)
            {
                case "wwpass":
                    Application.Run(new WWPassWrapper.wwpasslinker());
                    return 0;
                case "bluetooth":
                    Application.Run(new ZenraRen.Bluetooth2FA());
                    return 0;
                case "stick":
                    Application.Run(new DortaLia.sticktoken());
                    return 0;
                case "mqttserver":
                    {
                        // The SMS-relay broker with its master client; runs until Ctrl+C, stops at the end of the process.
                        var server = new MQTTnetServer.Server();
                        var stopped = new System.Threading.ManualResetEvent(false);
                        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                        AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.StopAll();
                        server.StartMqttServer(MQTTnetServer.helper.MQTT_port, MQTTnetServer.helper.MQTTSSL_port);
                        stopped.WaitOne();
                        return 0;
                    }
                case "websso":
                    Application.Run(new WebSSOLib.dialog());
                    return 0;
                case "x509":
                    Application.Run(new NorriZo.EncryptCredentials());
                    return 0;
                case "totp":
                    Application.Run(new MiroFensario.linkotpform());
                    return 0;
                case "nfctoken":
                    DortaLia.shownfcbox.Showme();
                    WaitWhileOpen();
                    return 0;
                case "nfcadmin":
                    Application.Run(new DortaLia.NFCAdmin());
                    return 0;
                case "changepw":
                    DortaLia.showchangepw.Showme(args.Length > 1 ? args[1] : "");
                    WaitWhileOpen();
                    return 0;
                case "message":
                    // message <title> <text> [seconds until the button]
                    DortaLia.showmessageform.Showme(args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "", args.Length > 3 ? Conversions.ToInteger(args[3]) : 0);
                    WaitWhileOpen();
                    return 0;
                case "time":
                    // Showme opens the form modeless on this thread.
                    DortaLia.showtimebox.Showme();
                    if (Application.OpenForms.Count > 0)
                        Application.Run(Application.OpenForms[0]);
                    return 0;
                case "monitor":
                    Application.Run(new DortaLia.WindowMonitor());
                    return 0;
                case "monitorconfig":
                    RunMonitorConfig();
                    return 0;
                default:
                    Console.Error.WriteLine("usage: mitetia_tray <part>");
                    return 1;
            }
        }

        /// <summary>
        /// The monitor's configuration holds a UI Automation element (Windows only): it is made here,
        /// not in Main, so that the other parts start where that assembly is missing (Mono).
        /// </summary>
        private static void RunMonitorConfig()
        {
            Application.Run(new DortaLia.WindowMonitorConfig());
        }

        /// <summary>
        /// The Showme parts open their window on a thread of their own: wait for it to open and to close.
        /// </summary>
        private static void WaitWhileOpen()
        {
            for (int i = 0; i < 100 && Application.OpenForms.Count == 0; i++)
                System.Threading.Thread.Sleep(100);
            while (Application.OpenForms.Count > 0)
                System.Threading.Thread.Sleep(200);
        }
    }
}
