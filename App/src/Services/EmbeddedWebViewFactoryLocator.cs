/*
 * Static slot for the shared IEmbeddedWebViewFactory; reads return null until it is set.
 */
namespace App.Services
{
    public static class EmbeddedWebViewFactoryLocator
    {
        public static IEmbeddedWebViewFactory Instance { get; set; }
    }
}
