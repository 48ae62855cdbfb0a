using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Toolpaths.Fdm.Uploaders
{
    /// <summary>
    /// Implements IGcodeUploader for RepRapFirmware (Duet) using its HTTP API.
    /// </summary>
    public class RepRapUploader : IGcodeUploader
    {
        /// <summary>
        /// Starting is done by a second request issuing M32 after the upload has succeeded.
        /// </summary>
        public bool SupportsStartPrint => true;

        /// <summary>
        /// Returns a readable outcome string for network and server failures; only bad arguments or
        /// a missing file throw.
        /// </summary>
        public async Task<string> UploadAsync(string ipAddress, string filePathToUpload, bool startPrintJob)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
                throw new ArgumentException("IP address must be provided.", nameof(ipAddress));
            if (string.IsNullOrWhiteSpace(filePathToUpload))
                throw new ArgumentException("File path must be provided.", nameof(filePathToUpload));
            if (!File.Exists(filePathToUpload))
                throw new FileNotFoundException("G-code file not found for upload.", filePathToUpload);

            // RepRapFirmware API endpoint for file upload
            // http://%s/rr_upload?name=%s
            string fileName = Path.GetFileName(filePathToUpload);
            // The name parameter for RRF usually starts with 0:/gcodes/ for standard Duet SD card layout
            string remotePath = "0:/gcodes/" + fileName;
            // The remote path is escaped so the colon, slashes and any spaces in the file name
            // survive as one query value.
            string uploadUrl = $"http://{ipAddress}/rr_upload?name={Uri.EscapeDataString(remotePath)}";

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // The timeout applies to each request on this client, so the upload and the
                    // start request each get up to 60 seconds.
                    httpClient.Timeout = TimeSpan.FromSeconds(60); // Increased timeout

                    byte[] fileBytes = File.ReadAllBytes(filePathToUpload);
                    // For /rr_upload, the body is just the raw content, not multipart form data
                    using (var content = new ByteArrayContent(fileBytes))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                        HttpResponseMessage uploadResponse = await httpClient.PostAsync(uploadUrl, content).ConfigureAwait(false);
                        string uploadResponseBody = await uploadResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // A success status alone is not enough here; the firmware can answer 200
                        // and still report an error in its JSON body.
                        if (!uploadResponse.IsSuccessStatusCode)
                        {
                            return $"Upload failed. Status: {uploadResponse.StatusCode}. Server: {uploadResponseBody}";
                        }
                        // RRF usually responds with JSON: {"err":0} on success
                        if (uploadResponseBody.IndexOf("\"err\":0", StringComparison.OrdinalIgnoreCase) < 0 && uploadResponseBody.IndexOf("\"err\":", StringComparison.OrdinalIgnoreCase) >=0)
                        {
                             // Only a body that has an "err" key without the value 0 counts as a
                             // failure; a body with no "err" key at all is taken as success.
                             return "Upload reported an error. Server: " + uploadResponseBody;
                        }

                        // When no start is requested, the method stops here and M32 is never sent.
                        if (!startPrintJob)
                        {
                            return "Upload successful. Server: " + uploadResponseBody;
                        }

                        // If startPrintJob is true, send the M32 command
                        // M32 "filename.gcode"
                        string startPrintCommandGcode = $"M32 \"{remotePath}\""; // Use the full 0:/gcodes/ path
                        // The same full 0:/gcodes/ path used for the upload is passed to M32, so
                        // the file started is the one just written.
                        string startPrintUrl = $"http://{ipAddress}/rr_gcode?gcode={Uri.EscapeDataString(startPrintCommandGcode)}";

                        HttpResponseMessage startResponse = await httpClient.GetAsync(startPrintUrl).ConfigureAwait(false);
                        string startResponseBody = await startResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                        // Because the check looks for "ok" anywhere in the body, any reply that
                        // contains those letters counts as a started print.
                        if (startResponse.IsSuccessStatusCode)
                        {
                            // RRF M32 command usually returns {"err":0} on successful start or an error like "Printer is not idle"
                            if (startResponseBody.IndexOf("\"err\":0", StringComparison.OrdinalIgnoreCase) >= 0 || startResponseBody.IndexOf("ok", StringComparison.OrdinalIgnoreCase) >= 0) // some firmwares just send "ok"
                            {
                                return "Upload successful. Print started. Server: " + startResponseBody;
                            }
                            else
                            {
                                // This covers cases where M32 is sent but returns an error JSON (e.g. printer busy)
                                return "Upload succeeded but starting print reported an error. Server: " + startResponseBody;
                            }
                        }
                        else
                        {
                            // The M32 HTTP request itself failed
                            return $"Upload succeeded but starting print failed. Status: {startResponse.StatusCode}. Server: {startResponseBody}";
                        }
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                return $"Upload HTTP error: {httpEx.Message} (Check printer IP/connection)";
            }
            catch (TaskCanceledException tcEx) // Typically for timeouts
            {
                return $"Upload timed out: {tcEx.Message} (Is the printer responsive?)";
            }
            catch (Exception ex)
            {
                return $"Upload general error: {ex.Message}";
            }
        }
    }
}
