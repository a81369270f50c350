// Stand-in for the phone app (a device) and the node server it links to, run by hand:
// Phone.exe <mobile> <pin> [<user> <domain> <password>]
// starts the node server (unless one already listens at its port: a second phone links to that one) and answers OIDC
// requests for the mobile number; with a user it first writes that user's enrolment. A line typed names a picture
// file of the logon screen's QR popup (a screenshot), which the phone scans and answers; an empty line stops it.
using System;
using System.Drawing;

namespace PhoneStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var phone = new Phone(args[0], args[1]);
            if (args.Length >= 5)
                Console.WriteLine("Enrolment: " + phone.Enrol(args[2], args[3], args[4]));
            var node = new NodeServer();
            try
            {
                node.Start();
                Console.WriteLine("Node server on 127.0.0.1:" + NodeServer.Port + " (TLS)");
            }
            catch (Exception e)
            {
                node = null;
                Console.WriteLine("Node server not started (" + e.Message + "): linking to the one at 127.0.0.1:" + NodeServer.Port);
            }
            phone.Start("127.0.0.1");
            Console.WriteLine("Phone " + phone.Number + " answers; a picture file's name scans its QR code, an empty line stops it.");
            string file;
            while (!string.IsNullOrEmpty(file = Console.ReadLine()?.Trim()))
            {
                try
                {
                    using (var picture = new Bitmap(file))
                        Console.WriteLine((phone.Scan(picture) ? "Answered the QR code in " : "No QR code in ") + file);
                }
                catch (Exception e)
                {
                    Console.WriteLine("No QR code answered from " + file + ": " + e.Message);
                }
            }
            phone.Stop();
            node?.Stop();
        }
    }
}
