/*
 * Pins update manifest and installer addresses to one transport chosen at construction: HTTPS on
 * the default port, or plain HTTP on a loopback host. The constructor applies the transport rules
 * to both base URIs and requires them to share scheme, host and port. Later calls compare each
 * incoming URI exactly, either against the stored manifest URI or against an installer URI rebuilt
 * from a three-part numeric version. Every rejection is an InvalidDataException that names the
 * field.
 */
using System.IO;

namespace Qingyi.Core;

/// <summary>按生产契约限定 manifest 和安装包地址。</summary>
public sealed class UpdateEndpointPolicy
{
    public Uri ManifestUri { get; }

    public Uri InstallerBaseUri { get; }

    private readonly TransportKind _transport;

    private UpdateEndpointPolicy(Uri manifestUri, Uri installerBaseUri, TransportKind transport)
    {
        ArgumentNullException.ThrowIfNull(manifestUri);
        ArgumentNullException.ThrowIfNull(installerBaseUri);
        // The transport must be set before the checks below, because ValidateTransportUri reads
        // it.
        _transport = transport;
        // 构造端点策略时就校验正式 HTTPS 和仅限开发者使用的回环传输方式。
        ValidateTransportUri(manifestUri, nameof(manifestUri));
        ValidateTransportUri(installerBaseUri, nameof(installerBaseUri));
        if (!HasSameOrigin(manifestUri, installerBaseUri))
        {
            throw Invalid(nameof(installerBaseUri), "must use the same origin as the manifest URI");
        }

        // Resolution replaces the last segment unless the base ends in a slash, so a base of /dl
        // would make the installer resolve to /name instead of /dl/name.
        if (!installerBaseUri.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            throw Invalid(nameof(installerBaseUri), "must end with a directory separator");
        }

        ManifestUri = manifestUri;
        InstallerBaseUri = installerBaseUri;
    }

    /// <summary>生产使用：只接受规范的 HTTPS 端点。</summary>
    public static UpdateEndpointPolicy CreateHttps(Uri manifestUri, Uri installerBaseUri) =>
        new(manifestUri, installerBaseUri, TransportKind.Https);

    /// <summary>开发使用：只允许回环地址上的未加密 HTTP。</summary>
    public static UpdateEndpointPolicy CreateLoopbackHttp(Uri manifestUri, Uri installerBaseUri) =>
        new(manifestUri, installerBaseUri, TransportKind.LoopbackHttp);

    /// <summary>
    /// Returns the same uri only when it passes the transport rules and matches ManifestUri by
    /// origin and raw path.
    /// </summary>
    internal Uri ValidateManifestUri(Uri uri, string fieldName)
    {
        ValidateTransportUri(uri, fieldName);
        if (!IsExactUri(uri, ManifestUri))
        {
            throw Invalid(fieldName, $"must exactly match '{ManifestUri}'");
        }

        return uri;
    }

    internal Uri ValidateInstallerUri(string value, string version, string fieldName)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw Invalid(fieldName, "must be an absolute URI");
        }

        return ValidateInstallerUri(uri, version, fieldName);
    }

    internal Uri ValidateInstallerUri(Uri uri, string version, string fieldName)
    {
        ValidateTransportUri(uri, fieldName);
        // The expected address is rebuilt from the version, so no other file name under the same
        // base can pass.
        var expected = BuildInstallerUri(version);
        if (!IsExactUri(uri, expected))
        {
            throw Invalid(fieldName, $"must exactly match '{expected}'");
        }

        return uri;
    }

    private Uri BuildInstallerUri(string version)
    {
        if (!IsThreeComponentVersion(version))
        {
            throw new InvalidDataException("Update installer version must contain exactly three numeric components.");
        }

        var fileName = "轻译-" + version + "-安装包.exe";
        return new Uri(InstallerBaseUri, Uri.EscapeDataString(fileName));
    }

    private void ValidateTransportUri(Uri uri, string fieldName)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // The absolute check comes first because the UserInfo, Query and Scheme properties throw
        // on a relative Uri.
        if (!uri.IsAbsoluteUri)
        {
            throw Invalid(fieldName, "must be absolute");
        }

        // 拒绝带用户凭据的授权部分，以及没有出现在精确契约里的查询/片段；
        // 即使是 HTTPS，也不能被记录、缓存、分享或静默改写。
        if (!string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw Invalid(fieldName, "must not include user information, a query, or a fragment");
        }

        switch (_transport)
        {
            case TransportKind.Https:
                if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || !uri.IsDefaultPort)
                {
                    throw Invalid(fieldName, "must use HTTPS on the default port");
                }

                break;

            case TransportKind.LoopbackHttp:
                if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || !uri.IsLoopback)
                {
                    throw Invalid(fieldName, "must use HTTP on a loopback host");
                }

                break;
        }
    }

    /// <summary>
    /// IdnHost lets a Unicode host match its punycode form, and numeric ports make an explicit
    /// default port equal an implicit one.
    /// </summary>
    private static bool HasSameOrigin(Uri left, Uri right)
    {
        return string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.IdnHost, right.IdnHost, StringComparison.OrdinalIgnoreCase)
            && left.Port == right.Port;
    }

    private static bool IsExactUri(Uri actual, Uri expected)
    {
        // 比较原始 AbsolutePath，并要求没有 UserInfo/Query/Fragment；不使用 IsBaseOf 或
        // LocalPath，因为二者的解码、尾部斜杠和平台差异处理不如原始路径严格。
        return HasSameOrigin(actual, expected)
            && string.Equals(actual.AbsolutePath, expected.AbsolutePath, StringComparison.Ordinal)
            && string.IsNullOrEmpty(actual.UserInfo)
            && string.IsNullOrEmpty(actual.Query)
            && string.IsNullOrEmpty(actual.Fragment);
    }

    private static bool IsThreeComponentVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // Split keeps empty parts, so "1..2" fails the length test; "1.10.0" and "01.2.3" pass,
        // while "1.2" fails.
        var components = version.Split('.');
        return components.Length == 3
            && components.All(component => component.Length > 0 && component.All(character => character is >= '0' and <= '9'));
    }

    private static InvalidDataException Invalid(string fieldName, string reason)
    {
        return new InvalidDataException($"Update URI '{fieldName}' {reason}.");
    }

    private enum TransportKind
    {
        Https,
        LoopbackHttp
    }
}
