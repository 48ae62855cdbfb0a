/*
 * Sends a local G-code file to a Moonraker server as a multipart POST, with a form flag asking it
 * to start printing. Bad arguments throw before anything is sent; HTTP results and errors come
 * back as descriptive strings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Toolpaths.Fdm.Uploaders
{
    /// <summary>
    /// Implements IGcodeUploader for Klipper firmware using the Moonraker HTTP API.
    /// </summary>
    public class KlipperUploader : IGcodeUploader
    {
        // The "print" form field asks Moonraker to start the print after the upload.
        public bool SupportsStartPrint => true;

        /// <summary>
        /// The argument checks run outside the try, so their exceptions reach the caller instead of
        /// becoming status strings.
        /// </summary>
        public async Task<string> UploadAsync(string ipAddress, string filePathToUpload, bool startPrintJob)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("IP address must be provided.", nameof(ipAddress));
            if (string.IsNullOrWhiteSpace(filePathToUpload))
                throw new ArgumentException("File path must be provided.", nameof(filePathToUpload));
            if (!File.Exists(filePathToUpload))
                throw new FileNotFoundException("G-code file not found for upload.", filePathToUpload);

            // Klipper (Moonraker) API endpoint for file upload
            string uploadUrl = $"http://{ipAddress}/server/files/upload";

            try
            {
                // A new client is created and disposed on every upload.
                using (var httpClient = new HttpClient())
                using (var formData = new MultipartFormDataContent())
                {
                    // bool.ToString gives "True" or "False", so it is lowercased to send "true" or
                    // "false".
                    formData.Add(new StringContent(startPrintJob.ToString().ToLowerInvariant()), "print");

                    // The whole file is read into memory before sending.
                    byte[] fileBytes = File.ReadAllBytes(filePathToUpload);
                    var fileContent = new ByteArrayContent(fileBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    formData.Add(fileContent, "file", Path.GetFileName(filePathToUpload));

                    // Set before the request is sent, because HttpClient rejects a timeout change
                    // after its first request.
                    httpClient.Timeout = TimeSpan.FromSeconds(60); // Increased timeout for potentially larger G-code files

                    HttpResponseMessage response = await httpClient.PostAsync(uploadUrl, formData).ConfigureAwait(false);
                    // The body is read whether or not the request succeeded, so the server's
                    // message ends up in either result string.
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        return $"Upload successful. Status: {response.StatusCode}. Server: {responseBody}";
                    }
                    else
                    {
                        return $"Upload failed. Status: {response.StatusCode}. Server: {responseBody}";
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                return $"Upload HTTP error: {httpEx.Message} (Check printer IP/connection)";
            }
            catch (TaskCanceledException tcEx) // Typically for timeouts
            {
                // HttpClient signals its timeout as a cancellation, which lands here.
                return $"Upload timed out: {tcEx.Message} (Is the printer responsive?)";
            }
            catch (Exception ex)
            {
                // Also catches file read errors, such as the file disappearing after the existence
                // check.
                return $"Upload general error: {ex.Message}";
            }
        }
    }
}
