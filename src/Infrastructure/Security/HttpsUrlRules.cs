/*
 * Checks configured outbound base URLs: https always passes, http passes only for a loopback host,
 * and anything else, including text that does not parse as an absolute URL, throws
 * InvalidOperationException naming the setting.
 */
using System;

namespace TelvoBex.Infrastructure.Security;

/// <summary>
/// Outbound base URLs must use TLS except to loopback development endpoints.
/// </summary>
public static class HttpsUrlRules
{
  public static void EnsureHttpsUnlessLoopback(string url, string name)
  {
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
      throw new InvalidOperationException($"{name} is not an absolute URL.");

    if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
      return;

    if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && IsLoopback(uri))
      return;

    throw new InvalidOperationException(
      $"{name} must use HTTPS. HTTP is allowed only for loopback (localhost / 127.0.0.1).");
  }

  /// <summary>
  /// Uri.Host gives IPv6 addresses in brackets, so the host is compared with both "::1" and
  /// "[::1]".
  /// </summary>
  public static bool IsLoopback(Uri uri)
    => uri.IsLoopback
       || uri.Host == "localhost"
       || uri.Host == "127.0.0.1"
       || uri.Host == "::1"
       || uri.Host == "[::1]";
}
