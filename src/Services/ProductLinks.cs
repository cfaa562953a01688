/*
 * Opens the product's web pages through the shell, which picks the default browser. Without
 * UseShellExecute, Process.Start would try to run the address as a program.
 */
using System.Diagnostics;

namespace UniversalVoiceCommand.Services;

public static class ProductLinks
{
    public const string WebsiteUrl = "https://eltevio.com/uvc";
    public const string DocsUrl = "https://eltevio.com/uvc/docs";

    public static void OpenWebsite() => Open(WebsiteUrl);

    public static void OpenDocs() => Open(DocsUrl);

    private static void Open(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
