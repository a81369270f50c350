/*
 * Waits, within one time budget, until the joined domain can be used, passing three stages in
 * order. First, a network interface has to have a usable gateway. Then the domain name has to
 * resolve in DNS. Last, a domain controller has to be located. A single stopwatch is shared across
 * all stages, so each stage only gets the time left by the ones before it. NetworkWaiter turns
 * network change events into a one-shot signal that the first stage blocks on.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal static class Network_waiter
    {
        public static async Task<bool> WaitForAdReadyAsync(int totalTimeoutMs)
        {
            // 経過時間を把握するためのストップウォッチ
            var sw = Stopwatch.StartNew();
            // With no joined domain there is nothing to wait for, and the result is false straight
            // away.
            var domain = DomainHelper.GetJoinedDomain();
            if (string.IsNullOrEmpty(domain))
                return false;
            var waiter = new NetworkWaiter();
            waiter.Start();
            // This wait is synchronous and blocks the calling thread. It is given the full budget,
            // so the stopwatch check that follows catches the case where the network came up too
            // late.
            if (!waiter.Wait(totalTimeoutMs))
                return false;
            if (sw.ElapsedMilliseconds >= totalTimeoutMs)
                return false;
            // Every exception from the DNS lookup counts as "not yet" and leads to another try one
            // second later. Example: with 30000 ms total and the network ready at 5000 ms, DNS
            // gets roughly 25 tries.
            while (true)
            {
                try
                {
                    await System.Net.Dns.GetHostEntryAsync(domain);
                    break;
                }
                catch (Exception ex)
                {
                }

                await Task.Delay(1000);
                if (sw.ElapsedMilliseconds >= totalTimeoutMs)
                    return false;
            }

            // The last successful lookup may itself have used up the remaining time, so the budget
            // is checked again before the controller stage.
            if (sw.ElapsedMilliseconds >= totalTimeoutMs)
                return false;

            // IsDcReachable is a blocking native call, repeated once per second until a controller
            // is found or the budget runs out.
            while (!DcLocator.IsDcReachable(domain))
            {
                await Task.Delay(1000); // 毎秒リトライ
                if (sw.ElapsedMilliseconds >= totalTimeoutMs)
                    return false;
            }

            return true; // 全て成功
        }
    }

    internal class NetworkWaiter
    {
        /// <summary>
        /// Once set, this is never reset, so every later Wait returns true immediately.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim _ready;
        public NetworkWaiter()
        {
            _ready = new System.Threading.ManualResetEventSlim(false);
        }

        /// <summary>
        /// Usable means at least one interface is Up, is neither loopback nor tunnel, and has a
        /// gateway whose address is not 0.0.0.0.
        /// </summary>
        private bool HasUsableNetwork()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var ip = nic.GetIPProperties();
                if (ip.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the same test as HasUsableNetwork, but needs no NetworkWaiter instance.
        /// </summary>
        public static bool Has_UsableNetwork()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var ip = nic.GetIPProperties();
                if (ip.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)))
                    return true;
            }

            return false;
        }

        public void Start()
        {
            // The handlers are attached before the first check, so a change that happens just
            // after that check still sets the signal.
            NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnAddressChanged;
            // 起動直後に一度チェック
            if (HasUsableNetwork())
                _ready.Set();
        }

        private void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Both change handlers rerun the full usability test instead of trusting the event
            // alone.
            if (e.IsAvailable && HasUsableNetwork())
                _ready.Set();
        }

        private void OnAddressChanged(object sender, EventArgs e)
        {
            if (HasUsableNetwork())
                _ready.Set();
        }

        /// <summary>
        /// Returns true if the signal is set within timeoutMs and false on timeout.
        /// </summary>
        public bool Wait(int timeoutMs)
        {
            return _ready.Wait(timeoutMs);
        }
    }
}
