/*
 * Posts license requests as JSON to one fixed HTTPS endpoint and turns every outcome into an
 * ApiResponse instead of throwing. CheckLicenseAsync and PingWebAsync follow the same path. Each
 * first waits up to five seconds for a TCP connection to the license host, then fills a blank
 * domain from codebdns.GetFQDNFromProperties. It then serializes a RequestData whose action is
 * "register" or "ping" and posts it through one shared static HttpClient. HTTP errors, empty
 * bodies, null deserialization, timeouts and other exceptions all become failure responses.
 */
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DortaLia
{
    internal class LicenseApiClient
    {
        /// <summary>
        /// One client is shared by every call in the process. Its 3-second timeout applies to each
        /// PostAsync, and a request that exceeds it surfaces as a TaskCanceledException, which the
        /// methods below catch and report as a timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(3.0)
            };
        }

        public LicenseApiClient()
        {
        }

        /// <summary>
        /// Returns true on the first TCP connect to host:port that succeeds, or false once
        /// timeoutMs has elapsed; a timeoutMs of zero or less returns false without trying. A
        /// connect is attempted only when some interface reports the network as available. Each
        /// connect gets 750 ms and is followed by a 250 ms sleep, so with the 5000 ms default and
        /// every connect stalling, there are about five attempts (5000 / (750 + 250)). Elapsed time
        /// is checked only at the top of the loop, so the total can run past timeoutMs by one pass.
        /// </summary>
        public static async Task<bool> WaitForNetworkAsync(int timeoutMs = 5000, string host = "license.example", int port = 443)
        {
            Stopwatch stopwatch;
            checked
            {
                stopwatch = Stopwatch.StartNew();
                while (stopwatch.ElapsedMilliseconds < (long)timeoutMs)
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        try
                        {
                            using TcpClient tcpClient = new TcpClient();
                            // A connect that loses the race keeps running and is abandoned when
                            // the using block disposes the client at the end of this pass.
                            Task connectTask = tcpClient.ConnectAsync(host, port);
                            Task delayTask = Task.Delay(750);
                            Task completedTask = await Task.WhenAny(connectTask, delayTask).ConfigureAwait(continueOnCapturedContext: false);
                            // WhenAny returns a faulted connect task without throwing, so the
                            // Connected check is what tells a real connection apart from a refused
                            // one.
                            if (completedTask == connectTask && tcpClient.Connected)
                            {
                                return true;
                            }
                        }
                        catch (Exception ProjectError)
                        {
                            // Socket and DNS errors are recorded and cleared here, so the loop
                            // keeps polling until the deadline instead of stopping early.
                            ProjectData.SetProjectError(ProjectError);
                            ProjectData.ClearProjectError();
                        }
                    }
                    await Task.Delay(250).ConfigureAwait(continueOnCapturedContext: false);
                }
                return false;
            }
        }

        public static async Task<ApiResponse> CheckLicenseAsync(string licenseKey, string domainName = "")
        {
            try
            {
                // The bool result is discarded, so the request is posted whether or not the host
                // was reached within the wait.
                await WaitForNetworkAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception exWait)
            {
                ProjectData.SetProjectError(exWait);
                Exception exWait2 = exWait;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Both null and whitespace-only domains lead to the lookup; for example, "  "
                // trims to "" and is replaced. If the lookup throws, domainName keeps its current
                // value and the request still goes out.
                if (domainName == null)
                {
                    domainName = "";
                }
                if (Operators.CompareString(domainName.Trim(), "", TextCompare: false) == 0)
                {
                    domainName = codebdns.GetFQDNFromProperties();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // The message field is always sent empty, and licenseKey is passed through as
                // given, so a null key goes out as JSON null.
                RequestData requestData = new RequestData
                {
                    license = licenseKey,
                    domain = domainName,
                    message = "",
                    action = "register"
                };
                string value = JsonConvert.SerializeObject(requestData);
                StringContent content = new StringContent(value, Encoding.UTF8, "application/json");
                using HttpResponseMessage httpResponseMessage = await _httpClient.PostAsync("https://license.example/api.ashx", content).ConfigureAwait(continueOnCapturedContext: false);
                // The body is read before the status check, but it is used only when the status is
                // a success.
                string text = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    ApiResponse apiResponse = new ApiResponse
                    {
                        success = false
                    };
                    // For example, a 503 response produces "HTTP error: 503 - Service
                    // Unavailable", with the status taken as its integer code.
                    apiResponse.message = "HTTP error: " + Conversions.ToString((int)httpResponseMessage.StatusCode) + " - " + httpResponseMessage.ReasonPhrase;
                    // Every failure response built in this method pairs success false with
                    // validity true.
                    apiResponse.validity = true;
                    return apiResponse;
                }
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new ApiResponse
                    {
                        success = false,
                        message = "Empty response from server.",
                        validity = true
                    };
                }
                // DeserializeObject returns null for a body such as "null". Malformed JSON throws
                // instead and reaches the general handler, where it is reported with an
                // "Exception: " message.
                ApiResponse apiResponse2 = JsonConvert.DeserializeObject<ApiResponse>(text);
                if (apiResponse2 == null)
                {
                    return new ApiResponse
                    {
                        success = false,
                        message = "Server returned invalid JSON.",
                        validity = true
                    };
                }
                return apiResponse2;
            }
            catch (TaskCanceledException ex3)
            {
                ProjectData.SetProjectError(ex3);
                TaskCanceledException ex4 = ex3;
                ApiResponse result = new ApiResponse
                {
                    success = false,
                    message = "Request timed out: " + ex4.Message,
                    validity = true
                };
                ProjectData.ClearProjectError();
                return result;
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ApiResponse result2 = new ApiResponse
                {
                    success = false,
                    message = "Exception: " + ex6.Message,
                    validity = true
                };
                ProjectData.ClearProjectError();
                return result2;
            }
        }

        /// <summary>
        /// Works the same way as CheckLicenseAsync, except that the action is "ping" and the
        /// license key is optional.
        /// </summary>
        public static async Task<ApiResponse> PingWebAsync(string licenseKey = "", string domainName = "")
        {
            try
            {
                await WaitForNetworkAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception exWait)
            {
                ProjectData.SetProjectError(exWait);
                Exception exWait2 = exWait;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (domainName == null)
                {
                    domainName = "";
                }
                if (Operators.CompareString(domainName.Trim(), "", TextCompare: false) == 0)
                {
                    domainName = codebdns.GetFQDNFromProperties();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            // A null key is replaced here, so it is sent as an empty string and never serialized
            // as JSON null, which differs from CheckLicenseAsync.
            if (licenseKey == null)
            {
                licenseKey = "";
            }
            try
            {
                RequestData requestData = new RequestData
                {
                    license = licenseKey,
                    domain = domainName,
                    message = "",
                    action = "ping"
                };
                string value = JsonConvert.SerializeObject(requestData);
                StringContent content = new StringContent(value, Encoding.UTF8, "application/json");
                // This is the same endpoint CheckLicenseAsync uses; only the action field
                // separates the two requests.
                string requestUri = "https://license.example/api.ashx";
                using HttpResponseMessage httpResponseMessage = await _httpClient.PostAsync(requestUri, content).ConfigureAwait(continueOnCapturedContext: false);
                string text = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    ApiResponse apiResponse = new ApiResponse
                    {
                        success = false
                    };
                    apiResponse.message = "HTTP error: " + Conversions.ToString((int)httpResponseMessage.StatusCode) + " - " + httpResponseMessage.ReasonPhrase;
                    apiResponse.validity = true;
                    return apiResponse;
                }
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new ApiResponse
                    {
                        success = false,
                        message = "Empty response from server.",
                        validity = true
                    };
                }
                // As above, a body of "null" leads to the invalid-JSON response, while unparsable
                // text is reported through the general handler.
                ApiResponse apiResponse2 = JsonConvert.DeserializeObject<ApiResponse>(text);
                if (apiResponse2 == null)
                {
                    return new ApiResponse
                    {
                        success = false,
                        message = "Server returned invalid JSON.",
                        validity = true
                    };
                }
                return apiResponse2;
            }
            catch (TaskCanceledException ex3)
            {
                // Timeouts from the shared client come here, and their message carries the text of
                // the cancellation exception.
                ProjectData.SetProjectError(ex3);
                TaskCanceledException ex4 = ex3;
                ApiResponse result = new ApiResponse
                {
                    success = false,
                    message = "Request timed out: " + ex4.Message,
                    validity = true
                };
                ProjectData.ClearProjectError();
                return result;
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ApiResponse result2 = new ApiResponse
                {
                    success = false,
                    message = "Exception: " + ex6.Message,
                    validity = true
                };
                ProjectData.ClearProjectError();
                return result2;
            }
        }
    }
}
