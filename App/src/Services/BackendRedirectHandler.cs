using Microsoft.Identity.Client;

namespace App.Services;

/// <summary>
/// Sends every request for a host the app names to <see cref="BaseUrl"/> instead, with the same
/// path and query (after BaseUrl's own path, if it has one). Unset, requests go as written.
/// </summary>
public sealed class BackendRedirectHandler : DelegatingHandler
{
    public static Uri? BaseUrl { get; set; }

    private static readonly HashSet<string> NamedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "devicemanagement-api.vendor.example",
        "assets.devicecatalog.example",
        "assets.data-platform.example",
        "generic-data-api.example",
        "organization.api.example",
        "organization.api.vendor.example",
        "visitor.api.vendor.example",
        "signage.api.vendor.example",
        "concierge.api.vendor.example",
        "customer.api.vendor.example",
        "zenderia.b2clogin.com",
        "nominatim.openstreetmap.org",
        "visitor.api.example",
        "signage.api.example",
        "concierge.api.example",
        "visitor.kiosk-host.example",
    };

    public BackendRedirectHandler() : base(new HttpClientHandler()) { }

    /// <summary>The address a request for <paramref name="uri"/> goes to; also for pages a web view loads.</summary>
    public static Uri Rewrite(Uri uri) =>
        BaseUrl is { } target && uri.IsAbsoluteUri && NamedHosts.Contains(uri.Host)
            ? new Uri(target.GetLeftPart(UriPartial.Authority) + target.AbsolutePath.TrimEnd('/') + uri.PathAndQuery)
            : uri;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri)
            request.RequestUri = Rewrite(uri);
        return base.SendAsync(request, cancellationToken);
    }
}

/// <summary>MSAL's requests (token, discovery) go through the same redirect.</summary>
internal sealed class BackendRedirectMsalHttpClientFactory : IMsalHttpClientFactory
{
    private static readonly HttpClient Client = new(new BackendRedirectHandler());

    public HttpClient GetHttpClient() => Client;
}
