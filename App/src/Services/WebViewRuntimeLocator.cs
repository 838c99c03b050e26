/*
 * Global slot for the IWebViewRuntimeProbe; it stays null until code sets it.
 */
namespace App.Services
{
    public static class WebViewRuntimeLocator
    {
        public static IWebViewRuntimeProbe Instance { get; set; }
    }
}
