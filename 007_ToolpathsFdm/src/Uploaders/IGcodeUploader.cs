using System.Threading.Tasks;

namespace Toolpaths.Fdm.Uploaders
{
    /// <summary>
    /// Sends a saved G-code file to a printer over its HTTP API and returns a readable outcome.
    /// </summary>
    public interface IGcodeUploader
    {
        /// <summary>True when UploadAsync can also start the print.</summary>
        bool SupportsStartPrint { get; }

        Task<string> UploadAsync(string ipAddress, string filePathToUpload, bool startPrintJob);
    }
}
