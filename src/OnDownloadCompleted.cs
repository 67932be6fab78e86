/*
 * Declares a void callback type that receives a URL string and a file path string.
 */
namespace SetupTool
{
    public delegate void OnDownloadCompleted(string url, string pathToFile);
}
