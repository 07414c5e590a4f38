using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.DomainModel;

namespace Jaltavia.EditVoicepack.Client {
   /// <summary>
   /// This class contains all the code needed to connect and work with the
   /// EditVoicepack backend server.
   /// </summary>
   internal static class BackendConnection {
      /// <summary>
      /// Creating the type starts the update check, which also decides whether the backend is
      /// available, so the first use of the class triggers the network call.
      /// </summary>
      static BackendConnection() {
         userAgent = "EditVoicepack " + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
         ProductUpdate = GetProductUpdateAsync();
         // A faulted or cancelled update check makes the backend count as unavailable for the rest
         // of the session; it is never checked again.
         IsBackendAvailable = ProductUpdate.ContinueWith(
            t => t.Status == TaskStatus.RanToCompletion);
      }

      /// <summary>
      /// A task that completes when the latest product update info has been
      /// retrieved.
      /// </summary>
      public static Task<ProductUpdate> ProductUpdate { get; private set; }

      /// <summary>
      /// A task that completes when we have determined if the backend is
      /// available.
      /// </summary>
      /// <remarks>
      /// All backend calls in this class will throw an exception
      /// if IsBackendAvailable is false.
      /// <para />
      /// Since the backend is using an intermittently available service, the backend should
      /// be designed to allow the client operation works if the backend is not
      /// available.
      /// </remarks>
      public static Task<bool> IsBackendAvailable { get; private set; }

      /// <summary>
      /// Get a resource from the EditVoicepack backend server.
      /// </summary>
      /// <typeparam name="T">The type expected to be returned by the server.</typeparam>
      /// <param name="url">URL to the resource to retrieve.</param>
      public static Task<T> GetAsync<T>(string url) {
         return GetAsync<T>(url, CancellationToken.None);
      }

      /// <summary>
      /// Get a resource from the EditVoicepack backend server.
      /// </summary>
      /// <typeparam name="T">The type expected to be returned by the server.</typeparam>
      /// <param name="url">Url to the resource to retrieve.</param>
      public static async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken) {
         // Collapses doubled slashes so that "x" and "/x" both map to "/api/v1/x". Every "//" in
         // the path is collapsed, not only the joining one.
         url = ("/api/v1/" + url).Replace("//", "/");
         using (var client = await CreateHttpClient()) {
            var response = await client.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode) {
               // A non-success status becomes an HttpException carrying the status code, so
               // callers can tell it apart from connection failures.
               throw new HttpException((int)response.StatusCode, response.ReasonPhrase);
            }
            return await response.Content.ReadAsAsync<T>();
         }
      }

      /// <summary>
      /// Post a resource to the EditVoicepack backend server.
      /// </summary>
      /// <typeparam name="T">The type of the object to be posted to the server.</typeparam>
      /// <param name="url">The url to post the resource.</param>
      /// <param name="data">The data to post.</param>
      public static async Task PostAsync<T>(string url, T data) {
         url = ("/api/v1/" + url).Replace("//", "/");
         using (var client = await CreateHttpClient()) {
            var response = await client.PostAsJsonAsync(url, data);
            if (!response.IsSuccessStatusCode) {
               throw new HttpException((int)response.StatusCode, response.ReasonPhrase);
            }
         }
      }

      /// <summary>
      /// Post a resource to the EditVoicepack backend server.
      /// </summary>
      /// <typeparam name="TPost">The type of the object to be posted to the server.</typeparam>
      /// <typeparam name="TResult">The type of the object expected</typeparam>
      /// <param name="url">The url to post the resource.</param>
      /// <param name="data">The data to post.</param>
      public static async Task<TResult> PostAsync<TPost, TResult>(string url, TPost data) {
         url = ("/api/v1/" + url).Replace("//", "/");
         using (var client = await CreateHttpClient()) {
            var response = await client.PostAsJsonAsync(url, data);
            if (!response.IsSuccessStatusCode) {
               throw new HttpException((int)response.StatusCode, response.ReasonPhrase);
            }
            return await response.Content.ReadAsAsync<TResult>();
         }
      }

      // Create the HttpClient in a async method to prepare it to deal
      // with state defined by the SynchronizationContext.
      private static async Task<HttpClient> CreateHttpClient() {
         // Fails fast once the update check has failed, so no request has to wait for its own
         // timeout.
         if (!await IsBackendAvailable) {
            throw new Exception("The EditVoicepack server is not available");
         }
         var baseUrl = ConfigurationManager.AppSettings["backendbaseurl"];
         var client = new HttpClient();
         // If building the headers throws (for example, while computing the token), the client is
         // disposed before the error is passed on, so it does not leak.
         try {
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("User-Agent", userAgent);
            if (EditVoicepackLicense.Instance.IsLicensed) {
               // The token holds its own timestamp and is rebuilt for every client, so each
               // request sends a fresh one.
               client.DefaultRequestHeaders.Add("Authorization", "Bearer " + GetAccessToken());
            }
            client.DefaultRequestHeaders.Add("X-EditVoicepack-Telemetry-UserId", Telemetry.GetTelemetryUserId());
            client.DefaultRequestHeaders.Add("X-EditVoicepack-Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            client.BaseAddress = new Uri(baseUrl);
         } catch {
            client.Dispose();
            throw;
         }
         return client;
      }

      private static string GetAccessToken() {
         var license = EditVoicepackLicense.Instance;
         // UTC time in ISO 8601 format
         var timeStampText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "Z";
         // Start with these fields and ignore the others because they don't need to be
         // confidential
         var clearText = timeStampText + " " + license.LicenseIssuerKey + " " + license.OrderId;
         // Include the most important field in the cryptoChallenge
         var cryptoChallenge = clearText + license.LicenseKey;
         // Compute SHA2 hash
         byte[] hash;
         using (var sha2 = SHA256.Create()) {
            hash = sha2.ComputeHash(Encoding.UTF8.GetBytes(cryptoChallenge));
         }
         // Construct the authorization values
         var encodedAuthorization = clearText + " " + Convert.ToBase64String(hash);
         // Final form: Base64 of "<timestamp> <issuer> <orderId> <Base64 SHA-256>".
         return Convert.ToBase64String(Encoding.UTF8.GetBytes(encodedAuthorization));
      }


      // First check this so we don't have to time out when not connected
      private static async Task<ProductUpdate> GetProductUpdateAsync() {
         // The update API address is read from a small text file, which allows it to change
         // without a new client release.
         var redirectApiUrl = "https://www.product-site.example/updateapiurl.txt";
         var request = (HttpWebRequest)WebRequest.Create(redirectApiUrl);
         request.Accept = "text/plain";
         request.UserAgent = userAgent;
         string url = null;
         try {
            using (var response = (HttpWebResponse)await Task.Factory.FromAsync(request.BeginGetResponse(null, null), ar => request.EndGetResponse(ar))) {
               if (response.StatusCode == HttpStatusCode.OK) {
                  using (var responseStream = response.GetResponseStream()) {
                     using (var br = new BinaryReader(responseStream)) {
                        // At most 16384 bytes are read; the text is trimmed, so a trailing newline
                        // does not end up in the URL.
                        var data = br.ReadBytes(16384);
                        url = Encoding.ASCII.GetString(data).Trim();
                     }
                  }
               }
            }
         } catch {
            // Ignore exceptions, and fall back to the configured URL
         }

         if (string.IsNullOrEmpty(url)) {
            // Used when the redirect file is unreachable, not OK, or empty.
            url = ConfigurationManager.AppSettings["updatecheckurl"];
         }

         // The version string is appended directly, so the address must end in a form that accepts
         // it, such as a trailing "/".
         url += Assembly.GetExecutingAssembly().GetName().Version?.ToString();
         url = (url + "?OSVersion=" + Uri.EscapeDataString(Environment.OSVersion.Version.ToString()));
         using (var tempClient = new HttpClient()) {
            if (EditVoicepackLicense.Instance.IsLicensed) {
               tempClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + GetAccessToken());
            }
            tempClient.DefaultRequestHeaders.Add("X-EditVoicepack-Telemetry-UserId", Telemetry.GetTelemetryUserId());
            tempClient.DefaultRequestHeaders.Add("X-EditVoicepack-Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            tempClient.DefaultRequestHeaders.Add("Accept", "application/json");
            tempClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            // An error status faults the task, and the backend is then treated as unavailable.
            var response = await tempClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsAsync<ProductUpdate>();
         }
      }

      private static readonly string userAgent;
   }
}
