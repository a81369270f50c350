// Stand-in for the phone app (a device), run by hand: Phone.exe <broker host> <broker port> <mobile> <pin> [<user> <domain> <password>]
// answers OIDC requests for the mobile number on the broker until Enter; with a user it first writes that user's .oidc enrolment.
using System;

namespace PhoneStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var phone = new Phone(args[2], args[3]);
            if (args.Length >= 7)
                Console.WriteLine("Enrolment: " + phone.Enrol(args[4], args[5], args[6]));
            phone.Start(args[0], int.Parse(args[1]));
            Console.WriteLine("Phone " + phone.Number + " answers; Enter stops it.");
            Console.ReadLine();
            phone.Stop();
        }
    }
}
