/*
 * Runs an HTTP call synchronously and retries it only when the server answers 503 Service
 * Unavailable, doubling the wait after each attempt. Any other WebException, and any other
 * exception type, propagates unchanged on the first attempt. The static maxRetryCount and
 * initialWaitTimeSecond are shared by all callers and must be set before Run. With maxRetryCount 0
 * the first 503 throws RetryLimitError, and with initialWaitTimeSecond 0 every wait stays 0.
 */
using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Lorveren.Importer
{
    public class RetryableRequest
    {
        public static int maxRetryCount;
        public static int initialWaitTimeSecond;

        private const int backoffFactor = 2;

        public static HttpWebResponse Run(Func<HttpWebResponse> function)
        {
            // GetAwaiter().GetResult() blocks the caller and rethrows the original exception
            // rather than an AggregateException.
            return RunAsync(function).GetAwaiter().GetResult();
        }

        private static async Task<HttpWebResponse> RunAsync(Func<HttpWebResponse> function)
        {
            var retryCount = 0;
            var waitTimeSecond = initialWaitTimeSecond;

            HttpWebResponse result;
            while (true)
            {
                try
                {
                    Trace.TraceInformation("request start." + (retryCount == 0 ? "" : string.Concat(" retryCount: ", retryCount)));
                    result = await Task.Run(function);
                    break;
                }
                catch (WebException ex)
                {
                    if (!WebExceptionStatus.ProtocolError.Equals(ex.Status))
                    {
                        throw;
                    }

                    if (!((HttpWebResponse)ex.Response).StatusCode.Equals(HttpStatusCode.ServiceUnavailable))
                    {
                        throw;
                    }

                    // With initialWaitTimeSecond 3 and maxRetryCount 2, the waits are 3s and then
                    // 6s, and the third 503 throws, so there are at most maxRetryCount + 1
                    // attempts.
                    if (retryCount >= maxRetryCount)
                    {
                        Trace.TraceError("Receive status code 503 and max number of retries." + (retryCount == 0 ? "" : string.Concat(" retryCount: ", retryCount)));
                        throw new ImportException(ImportErrorCode.RetryLimitError);
                    }

                    Trace.TraceInformation("Receive status code 503." + (retryCount == 0 ? " " : string.Concat(" retryCount: ", retryCount, ", ")) + "waitTime: " + waitTimeSecond + "s");
                    await Task.Delay(TimeSpan.FromSeconds(waitTimeSecond));
                }
                finally
                {
                    Trace.TraceInformation("request finish." + (retryCount == 0 ? "" : string.Concat(" retryCount: ", retryCount)));
                    // The finally block runs after every attempt, including the successful one,
                    // and runs after the delay, so each wait uses the value from before this
                    // doubling.
                    waitTimeSecond *= backoffFactor;
                    retryCount++;
                }
            }
            return result;
        }
    }
}
