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
                default:
                    Console.Error.WriteLine("usage: mitetia_tray <part>");
                    return 1;
            }
        }
    }
}
