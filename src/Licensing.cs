/*
 * Verifies RS256-signed three-part tokens against a configured RSA public key and turns their
 * claims into a licence grant, keeps the token encrypted for the current Windows user, and
 * exchanges it with the licence server. HttpLicenceProvider returns tokens from the server.
 * LicenceGrant.Parse passes a token to SignedEnvelope.Verify, which checks format, key, header and
 * signature before reading any claim, and then checks identity, dates, device allowance and
 * features. ProductFeatures supplies the feature names a grant may carry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class SignedEnvelope
{
    /// <summary>
    /// Every JSON parse here uses these limits: at most 262144 characters and 16 levels of nesting.
    /// </summary>
    public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 16 }; }

    public static byte[] Decode(string value)
    {
        if (value == null || value.Length > 262144) throw new InvalidDataException("Invalid signed data.");
        // Converts base64url to standard base64. A length with remainder 1 after division by 4
        // cannot encode whole bytes; other lengths are padded, so 22 characters become 24 with two
        // '=' signs.
        string normal = value.Replace('-', '+').Replace('_', '/');
        if (normal.Length % 4 == 1) throw new InvalidDataException("Invalid signed data.");
        return Convert.FromBase64String(normal.PadRight((normal.Length + 3) / 4 * 4, '='));
    }

    public static void CheckPublicKey(string xml)
    {
        // XML containing D or P elements carries private key parts and is refused before parsing;
        // the key must then load as public-only and be at least 2048 bits.
        if (xml.Length == 0 || xml.Length > 16384 || xml.IndexOf("<D>", StringComparison.OrdinalIgnoreCase) >= 0 || xml.IndexOf("<P>", StringComparison.OrdinalIgnoreCase) >= 0)
            throw new InvalidDataException("A public RSA verification key is required.");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(xml);
            if (rsa.KeySize < 2048 || !rsa.PublicOnly) throw new InvalidDataException("A public RSA key of at least 2048 bits is required.");
        }
    }

    public static Dictionary<string, object> Verify(string token, string publicKey)
    {
        // The token must be three base64url segments joined by dots and at most 65536 characters;
        // the key is checked before any segment is decoded.
        if (token == null || token.Length > 65536 || !Regex.IsMatch(token, @"\A[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\z")) throw new InvalidDataException("Invalid signed data.");
        CheckPublicKey(publicKey);
        string[] parts = token.Split('.');
        if (parts.Length != 3) throw new InvalidDataException("Invalid signed data.");
        Dictionary<string, object> header = Json().DeserializeObject(Encoding.UTF8.GetString(Decode(parts[0]))) as Dictionary<string, object>;
        // Only RS256 is accepted, and headers carrying crit or b64 are refused so no extension can
        // change how the signed input is read.
        if (header == null || Text(header, "alg") != "RS256" || header.ContainsKey("crit") || header.ContainsKey("b64")) throw new InvalidDataException("Unsupported signature format.");
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        try
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            // The signature covers the ASCII text of the first two segments exactly as received,
            // dot included, not their decoded JSON.
            using (SHA256 sha = SHA256.Create())
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sha, Decode(parts[2])))
                    throw new InvalidDataException("Signature verification failed.");
        }
        finally { rsa.Dispose(); }
        // Claims are parsed only after the signature verifies, and must name ObtaVo as both
        // issuer and audience.
        Dictionary<string, object> claims = Json().DeserializeObject(Encoding.UTF8.GetString(Decode(parts[1]))) as Dictionary<string, object>;
        if (claims == null || Text(claims, "iss") != "ObtaVo" || Text(claims, "aud") != "ObtaVo") throw new InvalidDataException("Signed data is for another application.");
        return claims;
    }

    public static string Text(Dictionary<string, object> c, string key)
    {
        // Missing keys and non-string values both yield an empty string, so callers compare
        // against expected text rather than checking for null.
        object value; return c.TryGetValue(key, out value) && value is string ? (string)value : "";
    }

    public static long Integer(Dictionary<string, object> c, string key)
    {
        object value; if (!c.TryGetValue(key, out value)) throw new InvalidDataException("Required signed field missing.");
        // Only numeric JSON values pass; fractions such as 1.5 are rejected rather than rounded,
        // and values outside the long range cannot be cast.
        if (!(value is int || value is long || value is decimal)) throw new InvalidDataException("Invalid signed number.");
        decimal number = Convert.ToDecimal(value);
        if (number != Math.Truncate(number) || number < long.MinValue || number > long.MaxValue) throw new InvalidDataException("Invalid signed number.");
        return (long)number;
    }

    public static DateTime Time(Dictionary<string, object> c, string key)
    {
        long seconds = Integer(c, key);
        // The value is Unix seconds; negative values and values beyond the fixed upper bound are
        // rejected, so AddSeconds cannot overflow.
        if (seconds < 0 || seconds > 7258118400) throw new InvalidDataException("Invalid signed date.");
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
    }
}

internal static class ProductFeatures
{
    public static readonly string[] All = { "search", "profile", "discover", "squad", "compare", "shortlist", "custom_roles", "export" };
    public static string ForPage(string page)
    {
        // Both Discover pages share one feature; any other page needs no feature and gets an empty
        // string.
        return page == "Discover" || page == "DiscoverResults" ? "discover" : page == "Squad" ? "squad" : page == "Compare" ? "compare" : page == "Shortlist" ? "shortlist" : "";
    }
    public static bool Valid(string name) { return Array.IndexOf(All, name) >= 0; }
}

internal sealed class LicenceGrant
{
    public string Id;
    public string Edition;
    public string Device;
    public HashSet<string> Features = new HashSet<string>(StringComparer.Ordinal);
    public DateTime Issued;
    public DateTime NextValidation;
    public DateTime Expiry;
    public int DevicesUsed, DeviceLimit;

    public static LicenceGrant Parse(string token, string key, string device, DateTime now)
    {
        Dictionary<string, object> c = SignedEnvelope.Verify(token, key);
        LicenceGrant g = new LicenceGrant { Id = SignedEnvelope.Text(c, "lic"), Edition = SignedEnvelope.Text(c, "edition"), Device = SignedEnvelope.Text(c, "device"),
            Issued = SignedEnvelope.Time(c, "iat"), NextValidation = SignedEnvelope.Time(c, "validate_after"), Expiry = SignedEnvelope.Time(c, "exp") };
        // The grant must name a known edition and this device, may be issued at most five minutes
        // ahead of now to allow for clock skew, and must order its dates Issued < NextValidation
        // <= Expiry.
        if (g.Id.Length == 0 || g.Id.Length > 128 || Array.IndexOf(new[] { "Free", "Pro", "Beta", "Trial" }, g.Edition) < 0 ||
            g.Device != device || g.Issued > now.AddMinutes(5) || g.NextValidation <= g.Issued || g.Expiry < g.NextValidation)
            throw new InvalidDataException("Activation identity or dates could not be verified.");
        long used = SignedEnvelope.Integer(c, "devices_used"), limit = SignedEnvelope.Integer(c, "device_limit");
        // The allowance is 1 to 10000 with used not above limit, which also makes the casts to int
        // below lossless.
        if (used < 0 || limit < 1 || used > limit || limit > 10000) throw new InvalidDataException("Invalid device allowance.");
        g.DevicesUsed = (int)used; g.DeviceLimit = (int)limit;
        object featureValue; IEnumerable features = c.TryGetValue("features", out featureValue) ? featureValue as IEnumerable : null;
        // A string is itself enumerable, so it is excluded explicitly and the claim must be a JSON
        // array.
        if (features == null || featureValue is string) throw new InvalidDataException("Missing feature permissions.");
        // Unknown or non-string entries are dropped silently instead of failing the grant.
        foreach (object item in features) if (item is string && ProductFeatures.Valid((string)item)) g.Features.Add((string)item);
        return g;
    }

    /// <summary>
    /// True from five minutes before Issued until just before the earlier of NextValidation and
    /// Expiry; issued 10:00 with validate_after 11:00 is valid from 09:55 to just before 11:00.
    /// </summary>
    public bool OfflineValid(DateTime now) { return now >= Issued.AddMinutes(-5) && now < NextValidation && now < Expiry; }
}

internal sealed class ProtectedLicenceStore : ILicenceStore
{
    private readonly string path;
    public ProtectedLicenceStore(string path) { this.path = path; }

    public string Read()
    {
        // A missing cache reads as an empty token, an oversized file throws before it is read, and
        // decryption succeeds only for the Windows user who wrote it.
        if (!File.Exists(path)) return "";
        if (new FileInfo(path).Length > 131072) throw new InvalidDataException();
        byte[] protectedBytes = File.ReadAllBytes(path);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
    }

    public void Write(string token)
    {
        // Atomic keeps the previous encrypted token as a .bak file, which Delete also removes.
        AppPaths.Atomic(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
    }

    public void Delete()
    {
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
    }
}

internal sealed class LicenceReply
{
    /// <summary>
    /// Defaulting to server_unavailable lets every failure path return a bare new LicenceReply.
    /// </summary>
    public string Code = "server_unavailable";
    public string Token = "";
}

internal sealed class HttpLicenceProvider : ILicenceProvider
{
    private readonly ServiceConfiguration config;
    public HttpLicenceProvider(ServiceConfiguration config) { this.config = config; }

    private LicenceReply Send(string endpoint, string token, string device, string email, string key, bool get)
    {
        // With no licence URL configured nothing is sent and the caller gets not_configured.
        if (config.LicenceUrl.Length == 0) return new LicenceReply { Code = "not_configured" };
        Dictionary<string, object> posted = new Dictionary<string, object>();
        posted["device"] = device;
        posted["version"] = AppIdentity.Version;
        posted["channel"] = AppIdentity.Channel;
        posted["os"] = Environment.OSVersion.VersionString;
        if (key != null) posted["key"] = key;
        if (email != null && email.Length > 0) posted["email"] = email;
        try
        {
            // A trailing slash on the base URL is trimmed so the endpoint's leading slash is not
            // doubled.
            string address = config.LicenceUrl.TrimEnd('/') + endpoint;
            HttpWebRequest request = SecureHttp.Request(address, get ? "GET" : "POST");
            request.Headers["X-ObtaVo-Device"] = device;
            // Activate passes an empty token, so it sends no Authorization header and relies on
            // the key in the body.
            if (token.Length > 0) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            if (!get)
            {
                byte[] data = Encoding.UTF8.GetBytes(SignedEnvelope.Json().Serialize(posted));
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Dictionary<string, object> result = SignedEnvelope.Json().DeserializeObject(SecureHttp.Read(response, 262144)) as Dictionary<string, object>;
                if (result == null) return new LicenceReply();
                string status = SignedEnvelope.Text(result, "status");
                // A reply that is not a JSON object, or whose status is outside this list, is
                // treated as the server being unavailable.
                if (Array.IndexOf(new[] { "activated", "valid", "deactivated", "invalid_key", "device_limit", "revoked", "expired" }, status) < 0) return new LicenceReply();
                return new LicenceReply { Code = status, Token = SignedEnvelope.Text(result, "token") };
            }
        }
        catch (WebException error)
        {
            HttpWebResponse response = error.Response as HttpWebResponse;
            if (response != null)
            {
                using (response)
                {
                    // HTTP 401 and 403 map to invalid_key and 409 to device_limit; other HTTP
                    // errors, network failures and any other exception fall back to
                    // server_unavailable.
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) return new LicenceReply { Code = "invalid_key" };
                    if (response.StatusCode == HttpStatusCode.Conflict) return new LicenceReply { Code = "device_limit" };
                }
            }
            return new LicenceReply();
        }
        catch { return new LicenceReply(); }
    }

    public LicenceReply Activate(string email, string key, string device) { return Send("/license/activate", "", device, email, key, false); }
    public LicenceReply Validate(string token, string device) { return Send("/license/validate", token, device, null, null, false); }
    public LicenceReply Deactivate(string token, string device) { return Send("/license/deactivate", token, device, null, null, false); }
    /// <summary>
    /// Status is the only call made as GET, so it sends no JSON body.
    /// </summary>
    public LicenceReply Status(string token, string device) { return Send("/license/status", token, device, null, null, true); }
}
