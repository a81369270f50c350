using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace LogonHost
{
    /// <summary>
    /// LogonUI's part for one call: creates the class registered under the ProgId
    /// "DortaLia.provider", calls the _provider member named on the command line late-bound, as
    /// the native credential provider calls through IDispatch, prints the result and the by-ref
    /// values. With --wait it first waits, as the logon tile waits for a card, and prints the
    /// card events meanwhile; it waits as long again after the call.
    ///   LogonHost member [argument | name=value ...] [--wait seconds]
    /// Arguments fill the member's parameters in order, or by name; parameters not given are
    /// passed as LogonUI passes empty fields: their default, or "" for text.
    ///   LogonHost infobox --wait seconds
    /// opens the logon screen's QR popup (infobox) as the native side does, for the given seconds,
    /// and prints its NewCredentials.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            int wait = 0;
            var given = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--wait" && i + 1 < args.Length)
                    wait = int.Parse(args[++i]);
                else
                    given.Add(args[i]);
            }
            if (given.Count == 0)
            {
                Console.Error.WriteLine("usage: LogonHost member [argument | name=value ...] [--wait seconds]");
                return 1;
            }
            string member = given[0];

            Assembly dortalia = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DortaLia.dll"));
            if (member == "infobox")
            {
                // Made with the tile's advise context and shown; it stays open for the given seconds.
                object box = Activator.CreateInstance(dortalia.GetType("DortaLia.infobox"), 0UL, "");
                Listen(box, "NewCredentials", nameof(OnNewCredentials));
                NewLateBinding.LateCall(box, null, "unhide", new object[0], null, null, null, true);
                for (DateTime end = DateTime.Now.AddSeconds(wait); DateTime.Now < end; System.Threading.Thread.Sleep(50))
                    Application.DoEvents();
                NewLateBinding.LateCall(box, null, "unload", new object[0], null, null, null, true);
                return 0;
            }
            object provider = Interaction.CreateObject("DortaLia.provider");
            Listen(provider, "NewCardSerialNumber", nameof(OnNewCardSerialNumber));
            Listen(provider, "CardRemoved", nameof(OnCardRemoved));
            if (wait > 0)
            {
                Console.WriteLine("waiting " + wait + " s for card events");
                System.Threading.Thread.Sleep(wait * 1000);
            }

            MethodInfo method = provider.GetType().GetInterface("_provider").GetMethod(member);
            if (method == null)
            {
                Console.WriteLine(member + " = " + Show(NewLateBinding.LateGet(provider, null, member, new object[0], null, null, null)));
            }
            else
            {
                ParameterInfo[] parameters = method.GetParameters();
                var values = new object[parameters.Length];
                var set = new bool[parameters.Length];
                int position = 0;
                foreach (string argument in given.Skip(1))
                {
                    int named = argument.Contains("=") ? Array.FindIndex(parameters, p => p.Name == argument.Split('=')[0]) : -1;
                    int index = named >= 0 ? named : position++;
                    values[index] = named >= 0 ? argument.Substring(argument.IndexOf('=') + 1) : argument;
                    set[index] = true;
                }
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
                    if (!set[i])
                        values[i] = parameters[i].IsOptional ? parameters[i].DefaultValue : type == typeof(string) ? "" : Activator.CreateInstance(type);
                }
                bool[] copyBack = parameters.Select(p => p.ParameterType.IsByRef).ToArray();
                object result = NewLateBinding.LateGet(provider, null, member, values, null, null, copyBack);
                if (method.ReturnType != typeof(void))
                    Console.WriteLine(member + " = " + Show(result));
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                        Console.WriteLine(parameters[i].Name + " = " + Show(values[i]));
                }
            }

            if (wait > 0)
            {
                // The call may have work left in the background (the usage ping): wait once more.
                Console.WriteLine("waiting " + wait + " s for card events");
                System.Threading.Thread.Sleep(wait * 1000);
            }
            return 0;
        }

        private static void Listen(object provider, string eventName, string handler)
        {
            EventInfo providerEvent = provider.GetType().GetEvent(eventName);
            providerEvent.AddEventHandler(provider, Delegate.CreateDelegate(providerEvent.EventHandlerType, typeof(Program).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static void OnNewCardSerialNumber(object sender, EventArgs e)
        {
            Console.WriteLine("event NewCardSerialNumber: " + Show(NewLateBinding.LateGet(e, null, "SerialNumber", new object[0], null, null, null)));
        }

        private static void OnNewCredentials(object sender, EventArgs e)
        {
            Console.WriteLine("event NewCredentials: " + Show(NewLateBinding.LateGet(e, null, "Username", new object[0], null, null, null)) + " " + Show(NewLateBinding.LateGet(e, null, "Password", new object[0], null, null, null)));
        }

        private static void OnCardRemoved()
        {
            Console.WriteLine("event CardRemoved");
        }

        private static string Show(object value)
        {
            if (value is Array list)
                return string.Join(", ", list.Cast<object>().Select(Show));
            return value == null ? "(nothing)" : Convert.ToString(value);
        }
    }
}
