/*
 * Sends license requests to a license server as JSON POSTs and turns every outcome into an
 * ApiResponse instead of throwing. CheckLicenseAsync and PingWebAsync follow the same path:
 * WaitForNetworkAsync probes the server's host and port for up to five seconds, then a blank
 * domain is filled from codebdns.GetFQDNFromProperties, then a RequestData with action "register"
 * or "ping" is serialized and posted through one shared HttpClient. ServerUri is read from the
 * registry on each access, so a changed setting takes effect on the next call. Failures of the
 * probe or the domain lookup are swallowed and the request is still sent.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using DortaLia;

namespace WebSSOLib
{
    internal class LicenseApiClient
    {
        /// <summary>
        /// One client is shared by all calls; its three-second timeout bounds each POST, and a
        /// request that runs out of time surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();

        /// <summary>
        /// The licence server: HKLM\Software\MiteTia\LicenseServer, else the vendor's address.
        /// </summary>
        public static Uri ServerUri
        {
            // Each read queries the registry again; an empty result falls back to the built-in
            // address, and a value that is not an absolute URI makes the Uri constructor throw,
            // which the callers' general catch reports as "Exception: ...".
            get
            {
                string url = DortaLia.PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\LicenseServer", true, false);
                return new Uri(url == "" ? "https://license.vendor.example/api.ashx" : url);
            }
        }


        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient();
            // Three seconds covers sending the request and buffering the whole response body,
            // since PostAsync reads the content before it completes by default.
            client.Timeout = TimeSpan.FromSeconds(3);
            return client;
        }

        /// <summary>
        /// Polls until a TCP connection to host:port succeeds or timeoutMs elapses. Each round
        /// waits at most 750 ms for the connect plus 250 ms, so the default 5000 ms allows about
        /// five attempts; elapsed time is checked only at the top of the loop, so the last attempt
        /// can overrun by up to about one second.
        /// </summary>
        public static async Task<bool> WaitForNetworkAsync(
            int timeoutMs = 5000,
            string host = "license.vendor.example",
            int port = 443)
        {
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // With no network interface up, the socket attempt is skipped and the loop
                    // polls again after 250 ms.
                    if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                    {
                        await Task.Delay(250).ConfigureAwait(false);
                        continue;
                    }

                    // Disposing the client when the 750 ms delay wins abandons the pending connect
                    // before the next round starts.
                    using (var tcp = new TcpClient())
                    {
                        var connectTask = tcp.ConnectAsync(host, port);
                        var delayTask = Task.Delay(750);

                        var finished = await Task.WhenAny(connectTask, delayTask).ConfigureAwait(false);
                        // A connect task that faulted also finishes first, so Connected is checked
                        // to tell a real connection from a refused or failed one.
                        if (ReferenceEquals(finished, connectTask) && tcp.Connected)
                            return true;
                    }
                }
                catch
                {
                    // Ignore -> retry until timeout
                }

                await Task.Delay(250).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// Registers licenseKey for domainName. A null licenseKey is serialized as JSON null,
        /// whereas PingWebAsync turns it into an empty string.
        /// </summary>
        public static async Task<ApiResponse> CheckLicenseAsync(string licenseKey, string domainName = "")
        {
            try
            {
                // special check for www
                try
                {
                    // The POST is attempted whatever the probe returns; this step only delays it,
                    // by up to about six seconds when the server is unreachable, before the
                    // three-second request timeout begins.
                    bool net_ok = await LicenseApiClient.WaitForNetworkAsync(5000, ServerUri.Host, ServerUri.Port).ConfigureAwait(false);
                }
                catch
                {

                }

                try
                {
                    // A null or whitespace-only domain is replaced by the FQDN lookup; if that
                    // lookup throws, the domain keeps the value it had.
                    if (domainName == null)
                        domainName = "";
                    if (domainName.Trim() == "")
                        domainName = codebdns.GetFQDNFromProperties();
                }
                catch
                {

                }



                var requestData = new RequestData
                {
                    license = licenseKey,
                    domain = domainName,
                    message = "",
                    action = "register"
                };

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // POST
                using (var response = await _httpClient.PostAsync(ServerUri, content).ConfigureAwait(false))
                {
                    // The body is read before the status check, yet error statuses return only the
                    // code and reason phrase.
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);


                    if (!response.IsSuccessStatusCode)
                    {
                        // Failures built here keep the constructor defaults for the other fields,
                        // so validity stays true.
                        return new ApiResponse
                        {
                            success = false,
                            message = "HTTP error: " + (int)response.StatusCode + " - " + response.ReasonPhrase
                        };
                    }


                    if (string.IsNullOrWhiteSpace(responseBody))
                    {
                        return new ApiResponse
                        {
                            success = false,
                            message = "Empty response from server."
                        };
                    }

                    
                    // Newtonsoft builds the object through ApiResponse's constructor, so fields
                    // missing from the JSON keep success false, message empty and validity true.
                    // Malformed JSON throws instead and is reported by the general catch as
                    // "Exception: ...".
                    var apiResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse>(responseBody);

                    // Null comes back for a body such as the JSON literal null, not for malformed
                    // text.
                    if (apiResponse == null)
                    {
                        return new ApiResponse
                        {
                            success = false,
                            message = "Server returned invalid JSON."
                        };
                    }

                    return apiResponse;
                }
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its three-second timeout as TaskCanceledException, so this
                // branch covers slow or silent servers.
                return new ApiResponse
                {
                    success = false,
                    message = "Request timed out: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse
                {
                    success = false,
                    message = "Exception: " + ex.Message
                };
            }
        }


        /// <summary>
        /// Sends a "ping" through the same steps as CheckLicenseAsync; both arguments are optional,
        /// and a null key becomes an empty string.
        /// </summary>
        public static async Task<ApiResponse> PingWebAsync(string licenseKey = "",string domainName = "")
        {
            try
            {

                // special check for www
                try
                {
                    bool net_ok = await LicenseApiClient.WaitForNetworkAsync(5000, ServerUri.Host, ServerUri.Port).ConfigureAwait(false);
                }
                catch
                {

                }

                try
                {
                    if (domainName == null)
                        domainName = "";
                    if (domainName.Trim() == "")
                        domainName = codebdns.GetFQDNFromProperties();
                }
                catch
                {

                }

                if (licenseKey == null)
                    licenseKey = "";

                var requestData = new RequestData
                {
                    license = licenseKey,
                    domain = domainName,
                    message = "",
                    action = "ping"
                };

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(requestData);

                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // Appel POST asynchrone
                Uri url = ServerUri;

                // POST
                using (var response = await _httpClient.PostAsync(url, content).ConfigureAwait(false))
                {
                    // read server response
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);


                    if (!response.IsSuccessStatusCode)
                    {
                        return new ApiResponse
                        {
                            success = false,
                            message = "HTTP error: " + (int)response.StatusCode + " - " + response.ReasonPhrase
                        };
                    }


                    if (string.IsNullOrWhiteSpace(responseBody))
                    {
                        return new ApiResponse
                        {
                            success = false,
                            message = "Empty response from server."
                        };
                    }



                    // Same defaults and error mapping as in CheckLicenseAsync.
                    var apiResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResponse>(responseBody);

                    if (apiResponse == null)
                    {
                        return new ApiResponse
                        {
                            success = false,
                            message = "Server returned invalid JSON."
                        };
                    }

                    return apiResponse;
                }

            }
            catch (TaskCanceledException ex)
            {
                return new ApiResponse
                {
                    success = false,
                    message = "Request timed out: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse
                {
                    success = false,
                    message = "Exception: " + ex.Message
                };
            }
        }
    }
}
