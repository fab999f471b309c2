/*
 * Manages this product's license on a Windows machine, keeping a per-user DPAPI-encrypted store
 * that holds an installation id, a device Ed25519 private key seed, the license key and the last
 * signed entitlement. Trial registration and email verification return a license key. Activation
 * and status checks each fetch a server challenge, sign it with the device key, post it, and
 * accept the returned entitlement only after checking the server signature, claims, nonce and
 * device key hash. One semaphore serializes the methods that read or replace the in-memory store.
 * Status checks fall back to the cached entitlement's offline window when the server cannot be
 * reached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IPVideoTranscoder.Licensing;

public sealed partial class LicenseService : IPVideoTranscoder.Core.ILicenseService
{
    /// <summary>
    /// Base address for every request, and also the issuer that VerifyEntitlement requires,
    /// compared case-insensitively.
    /// </summary>
    private const string BaseUrl = "https://staging-activation.licensing.example";
    /// <summary>
    /// An entitlement's KeyId must equal this exactly, or it is rejected before its signature is
    /// checked.
    /// </summary>
    private const string SigningKeyId = "staging-2026-01";
    /// <summary>
    /// Raw Ed25519 public key, Base64-encoded, that VerifyEntitlement uses to check the server's
    /// signature over each entitlement payload.
    /// </summary>
    private const string SigningPublicKeyBase64 ="S0HZPMFUkrvfYB/cBIdu2ImSvxEiNjbFzUyUT9Xa/gQ=";

    /// <summary>
    /// Extra DPAPI entropy; Load, Save and SaveAsync must use the same bytes, otherwise Unprotect
    /// fails and Load treats the store as absent.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IPVideoTranscoderPro.Licensing.v2");
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null members are left out
    /// when writing, so a cleared entitlement is not stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)        { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private readonly HttpClient _http;
    private readonly string _signingPublicKey;
    private readonly string _signingKeyId;
    private readonly string _path;
    /// <summary>
    /// One-slot gate so that signature, activation and status calls never read or replace _store
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until a store is loaded, or until the first signature or activation creates and saves
    /// one.
    /// </summary>
    private LicenseStore? _store;

    /// <summary>
    /// Reads _store without taking the gate, so it reflects whatever store reference is current.
    /// </summary>
    public bool IsRegistered => !string.IsNullOrWhiteSpace(_store?.LicenseKey);

    public LicenseService(string dataDirectory)
        : this(
            dataDirectory,
            new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(20)
            },
            SigningPublicKeyBase64,
            SigningKeyId)
    {
    }

    /// <summary>
    /// Lets the HTTP client, the signing key and its id be supplied instead of the built-in values.
    /// </summary>
    internal LicenseService(
        string dataDirectory,
        HttpClient http,
        string signingPublicKey,
        string signingKeyId)
    {
        _http = http;
        _signingPublicKey = signingPublicKey;
        _signingKeyId = signingKeyId;
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "license-v2.dat");
        // Loading happens synchronously here; a stored entitlement that no longer verifies is
        // dropped, but the rest of the store is kept.
        _store = Load();
    }

    /// <summary>
    /// Hashes "installationId|devicePublicKey|fingerprint" with SHA-256, keeps the first 32 of its
    /// 64 hex characters, and groups them as IPT-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX.
    /// </summary>
    public async Task<string> GetSystemSignatureAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A fresh store is only saved below, once the signature has been computed, so a
            // failure here writes nothing.
            var store = _store ?? CreateStore();

            var publicKey =
                Ed25519DeviceCrypto.ExportPublicKeyRaw(
                    Convert.FromBase64String(store.DevicePrivateKey));

            var material = Encoding.UTF8.GetBytes(
                $"{store.InstallationId}|{Convert.ToBase64String(publicKey)}|{DeviceFingerprint()}");

            var digest = SHA256.HashData(material);
            var hex = Convert.ToHexString(digest).Substring(0, 32);

            var result =
                $"IPT-{hex[..8]}-{hex[8..16]}-{hex[16..24]}-{hex[24..32]}";

            // Persisting the new store keeps later calls stable; without it, each call would use a
            // new GUID and key and give a different signature.
            if (_store is null)
            {
                Save(store);
                _store = store;
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IPVideoTranscoder.Models.TrialRegistrationResult> RegisterTrialAsync(
        string name, string company, string email, string country, string countryCode,
        string mobileNumber, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
        if (!EmailRegex().IsMatch(email)) throw new ArgumentException("Enter a valid email address.", nameof(email));
        if (!IsoCountryRegex().IsMatch(country) || !DialCodeRegex().IsMatch(countryCode))
            throw new ArgumentException("Select a valid country.", nameof(country));
        // Spaces, parentheses and hyphens are removed, so "(555) 123-4567" becomes "5551234567",
        // which has 10 digits and passes; a leading "+" is not removed and fails.
        var mobile = Regex.Replace(mobileNumber, @"[\s()-]", "");
        if (!Regex.IsMatch(mobile, @"^\d{6,15}$"))
            throw new ArgumentException("Enter a valid mobile number containing 6 to 15 digits.", nameof(mobileNumber));
        var response = await PostAsync<RegisterResponse>("/api/v1/trials/register", new
        {
            name = name.Trim(),
            company = company.Trim(),
            email = email.Trim(),
            country = country.ToUpperInvariant(),
            countryCode,
            mobileNumber = mobile
        }, cancellationToken);

        // The server replies in snake_case, and RegisterResponse maps those names onto the result.
        return new IPVideoTranscoder.Models.TrialRegistrationResult(response.VerificationId, response.ExpiresInSeconds, response.Message);
    }

    public async Task<string> VerifyTrialEmailAsync(
        string verificationId, string code, CancellationToken cancellationToken = default)
    {
        // The code must be exactly six digits once trimmed; the same trimmed values are sent.
        if (string.IsNullOrWhiteSpace(verificationId) || !OtpRegex().IsMatch(code.Trim()))
            throw new ArgumentException("Enter the six-digit verification code.");
        var response = await PostAsync<VerifyResponse>(
            "/api/v1/trials/verify-email",
            new { verificationId = verificationId.Trim(), code = code.Trim() },
            cancellationToken);

        // The key is only returned and nothing is stored, so the caller must still pass it to
        // ActivateAsync.
        if (string.IsNullOrWhiteSpace(response.LicenseKey))
            throw new LicenseApiException("The activation server did not return the trial license key.");
        return response.LicenseKey;
    }

    public async Task<bool> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        // "abc123-def456-ghi789" normalizes to "ABC123DEF456GHI789", which has 18 characters and
        // formats back to dashed groups; any other length stays unformatted, fails the pattern,
        // and returns false without a request.
        var normalizedKey = NormalizeLicenseKey(licenseKey);
        if (!LicenseKeyRegex().IsMatch(FormatLicenseKey(normalizedKey))) return false;
        // The gate is taken only after the format check, so malformed keys never wait on it.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Server and verification failures propagate as exceptions. False is returned only for
            // a malformed key, and the store is written only after an entitlement verifies.
            var store = _store ?? CreateStore();
            var entitlement = await RequestEntitlementAsync("activate", normalizedKey, store, cancellationToken);
            store.LicenseKey = FormatLicenseKey(normalizedKey);
            store.Entitlement = entitlement;
            // LastSeenUtc takes the server's time rather than the local clock.
            store.LastSeenUtc = entitlement.Claims.ServerTime;
            await SaveAsync(store, cancellationToken);
            _store = store;
            return true;
        }
        finally { _gate.Release(); }
    }

    public async Task<IPVideoTranscoder.Models.LicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var store = _store;
            // With no entitlement or no key, the result is Unregistered with zero days and the
            // server is not contacted.
            if (store?.Entitlement is null || string.IsNullOrWhiteSpace(store.LicenseKey))
                return new IPVideoTranscoder.Models.LicenseStatus(IPVideoTranscoder.Models.LicenseState.Unregistered, 0, "Trial not registered");

            var now = DateTimeOffset.UtcNow;
            // Once the signed offline window has passed, the result is expired without any
            // heartbeat.
            if (now >= store.Entitlement.Claims.OfflineUntil) return ExpiredStatus(store);

            try
            {
                var entitlement = await RequestEntitlementAsync("heartbeat", store.LicenseKey, store, cancellationToken);
                // Clearing and saving the entitlement before throwing means later calls report
                // Unregistered. The exception carries no status code, so the transient filter
                // below does not catch it.
                if (entitlement.Claims.LicenseStatus != "active") {
                    store.Entitlement = null;
                    await SaveAsync(store, cancellationToken);
                    throw new LicenseApiException("The license is no longer active.");
                }
                store.Entitlement = entitlement;
                store.LastSeenUtc = entitlement.Claims.ServerTime;
                await SaveAsync(store, cancellationToken);
            }
            catch (LicenseApiException ex) when (IsTransientFailure(ex.StatusCode))
            {
                if (store.LastSeenUtc > now.AddMinutes(10)) return ExpiredStatus(store);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (HttpRequestException ex)
            {
                // Network errors reuse the cached entitlement under the same ten-minute clock
                // check as the transient case.
                if (store.Entitlement?.Claims is null || store.LastSeenUtc > now.AddMinutes(10)) return ExpiredStatus(store);
            }

            // Whole days left in the offline window, truncated and floored at zero: 60 hours gives
            // 2.5, which becomes 2.
            var days = (int)Math.Max(0, (store.Entitlement.Claims.OfflineUntil - now).TotalHours / 24);
            return new IPVideoTranscoder.Models.LicenseStatus(
                store.Entitlement.Claims.Plan == "trial" ? IPVideoTranscoder.Models.LicenseState.Trial : IPVideoTranscoder.Models.LicenseState.Licensed,
                days,
                $"{PlanName(store.Entitlement.Claims.Plan)} active",
                store.Entitlement.Claims.LicenseExpiresAt,
                store.Entitlement.Claims.OfflineUntil,
                store.Entitlement.Claims.Plan,
                MaskKey(store.LicenseKey));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Gets a one-time challenge, signs it together with a fresh nonce, posts to activate or
    /// validate, and returns the entitlement only if VerifyEntitlement accepts it against this
    /// store and nonce.
    /// </summary>
    private async Task<SignedEntitlement> RequestEntitlementAsync(
            string purpose,
            string normalizedKey,
            LicenseStore store,
            CancellationToken cancellationToken)
    {
        var challenge = await PostAsync<ChallengeResponse>(
            "/api/v1/system/challenge",
            new { purpose },
            cancellationToken);

        // 24 random bytes give a 32-character Base64Url nonce with no padding.
        var nonce = Base64Url(RandomNumberGenerator.GetBytes(24));
        var appVersion = GetAppVersion();

        // Newline-joined in a fixed order; the server must rebuild exactly this string for the
        // signature to match.
        var canonical = string.Join(
            "\n",
            "IPT1",
            purpose,
            challenge.ChallengeId,
            challenge.Challenge,
            nonce,
            appVersion,
            normalizedKey
        );

        var privateKey = Convert.FromBase64String(store.DevicePrivateKey);
        var messageBytes = Encoding.UTF8.GetBytes(canonical);
        var signature = Ed25519DeviceCrypto.Sign(privateKey, messageBytes);
        var publicKey = Ed25519DeviceCrypto.ExportPublicKeyRaw(privateKey);

        // Any purpose other than "activate", including "heartbeat", goes to the validate endpoint.
        var endpoint = purpose == "activate"
            ? "/api/v1/licenses/activate"
            : "/api/v1/licenses/validate";

        // Activation also sends the installation id, fingerprint, virtualization flag and hardware
        // and OS details; validation sends only the key, the device public key and the signed
        // challenge fields.
        object request =
            purpose == "activate"
                ? new
                {
                    licenseKey = FormatLicenseKey(normalizedKey),
                    installationId = store.InstallationId,
                    devicePublicKey = Convert.ToBase64String(publicKey),
                    deviceFingerprint = DeviceFingerprint(),
                    nonce,
                    clientVersion = appVersion,
                    challengeId = challenge.ChallengeId,
                    challenge = challenge.Challenge,
                    signature = Convert.ToBase64String(signature),
                    virtualized = DetectVirtualization(),
                    systemVendor = ReadComputerValue("SystemManufacturer"),

                    systemProduct = ReadComputerValue("SystemProductName"),

                    windowsVersion =
                        Environment.OSVersion.Version.ToString()
                }
                : new
                {
                    licenseKey = FormatLicenseKey(normalizedKey),
                    devicePublicKey = Convert.ToBase64String(publicKey),
                    nonce,
                    clientVersion = appVersion,
                    challengeId = challenge.ChallengeId,
                    challenge = challenge.Challenge,
                    signature = Convert.ToBase64String(signature)
                };

        var response = await PostAsync<EntitlementResponse>(
            endpoint,
            request,
            cancellationToken);

        // Passing the nonce means an entitlement issued for a different request fails
        // verification.
        if (response.Entitlement is null ||
            !VerifyEntitlement(response.Entitlement, store, nonce))
        {
            throw new LicenseApiException("The activation server returned an invalid entitlement.");
        }

        return response.Entitlement;
    }

    /// <summary>
    /// Checks the algorithm and key id, the signature, the audience, issuer and status, then the
    /// nonce (skipped when expectedNonce is null) and the device key hash. Any exception yields
    /// false, and Claims is set only when every check passes.
    /// </summary>
    private bool VerifyEntitlement(
            SignedEntitlement entitlement,
            LicenseStore store,
            string? expectedNonce)
    {
        try
        {
            if (entitlement.Algorithm != "Ed25519" ||
                entitlement.KeyId != _signingKeyId)
            {
                return false;
            }

            // The signature covers the UTF-8 bytes of the Base64Url payload text as received, not
            // the decoded JSON.
            var payload = Encoding.UTF8.GetBytes(entitlement.Payload);

            if (!Ed25519DeviceCrypto.Verify(
                    Convert.FromBase64String(_signingPublicKey),
                    payload,
                    Base64UrlDecode(entitlement.Signature)))
            {
                return false;
            }

            var claims = JsonSerializer.Deserialize<EntitlementClaims>(
                Base64UrlDecode(entitlement.Payload),
                JsonOptions);

            if (claims is null ||
                claims.Audience != "ip-video-transcoder-pro" ||
                !string.Equals(
                    claims.Issuer,
                    BaseUrl,
                    StringComparison.OrdinalIgnoreCase) ||
                claims.LicenseStatus != "active")
            {
                return false;
            }

            if (expectedNonce is not null &&
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(claims.Nonce),
                    Encoding.UTF8.GetBytes(expectedNonce)))
            {
                return false;
            }

            var privateKey = Convert.FromBase64String(store.DevicePrivateKey);

            var publicKey =
                Ed25519DeviceCrypto.ExportPublicKeyRaw(privateKey);

            // Lower-case hex SHA-256 of the raw device public key; it binds the entitlement to
            // this store's key.
            var actualHash = Convert.ToHexString(
                SHA256.HashData(publicKey)).ToLowerInvariant();

            if (!string.Equals(
                    actualHash,
                    claims.DeviceKeyHash,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Claims is not serialized, so an entitlement loaded from disk has empty claims until
            // this line rebuilds them.
            entitlement.Claims = claims;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True for 408, 429 and any status of 500 or above; a null status is false.
    /// </summary>
    public static bool IsTransientFailure(HttpStatusCode? statusCode) =>
        statusCode is HttpStatusCode.RequestTimeout or (HttpStatusCode)429 ||
        statusCode is >= HttpStatusCode.InternalServerError;

    /// <summary>
    /// On failure the body is read as {"error":{"message":...}} when it parses; otherwise the
    /// message is the generic form, such as "Activation service returned HTTP 503." A success body
    /// of "null" throws, and malformed JSON throws JsonException from the deserializer.
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object payload, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(path, payload, JsonOptions, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = $"Activation service returned HTTP {(int)response.StatusCode}.";
            try
            {
                var error = JsonSerializer.Deserialize<ApiErrorEnvelope>(json, JsonOptions);
                if (!string.IsNullOrWhiteSpace(error?.Error?.Message)) message = error.Error!.Message!;
            }
            catch (JsonException) { }
            throw new LicenseApiException(message, response.StatusCode);
        }
        return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new LicenseApiException("Activation service returned an empty response.");
    }

    /// <summary>
    /// Each new store gets a new GUID and a new Ed25519 seed, so it has a new device identity.
    /// </summary>
    private LicenseStore CreateStore() => new()
    {
        InstallationId = Guid.NewGuid().ToString(),
        DevicePrivateKey = Convert.ToBase64String(Ed25519DeviceCrypto.CreatePrivateKeySeed()),
        LastSeenUtc = DateTimeOffset.UtcNow
    };
    /// <summary>
    /// Any failure (missing file, failed decryption, bad JSON) yields null, and the next signature
    /// or activation then creates a new identity.
    /// </summary>
    private LicenseStore? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            var store = JsonSerializer.Deserialize<LicenseStore>(decrypted, JsonOptions);
            // Stored entitlements are checked again without a nonce, because the request nonce is
            // not kept.
            if (store?.Entitlement is not null && !VerifyEntitlement(store.Entitlement, store, null)) store.Entitlement = null;
            return store;
        }
        catch { return null; }
    }
    /// <summary>
    /// Writes to a temporary file and then moves it over the target, so the store file is only
    /// replaced whole.
    /// </summary>
    private async Task SaveAsync(LicenseStore store, CancellationToken cancellationToken)
    {
        var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(store, JsonOptions), Entropy, DataProtectionScope.CurrentUser);
        var temp = _path + ".tmp";
        await File.WriteAllBytesAsync(temp, encrypted, cancellationToken);
        File.Move(temp, _path, overwrite: true);
    }
    /// <summary>
    /// Synchronous form of SaveAsync, used where the store is first created while computing the
    /// signature.
    /// </summary>
    private void Save(LicenseStore store)
    {
        var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(store, JsonOptions), Entropy, DataProtectionScope.CurrentUser);
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, encrypted);
        File.Move(temp, _path, overwrite: true);
    }
    /// <summary>
    /// Serialized with JsonOptions, so its properties are stored under camelCase names and
    /// DPAPI-encrypted for the current user.
    /// </summary>
    private sealed class LicenseStore
    {
        public string InstallationId { get; set; } = "";
        public string DevicePrivateKey { get; set; } = "";
        public string LicenseKey { get; set; } = "";
        public DateTimeOffset LastSeenUtc { get; set; }
        public SignedEntitlement? Entitlement { get; set; }
    }
    /// <summary>
    /// Fields with JsonPropertyName use the server's snake_case names; the others rely on the
    /// case-insensitive Web defaults.
    /// </summary>
    private sealed class RegisterResponse { [JsonPropertyName("verification_id")] public string VerificationId { get; set; } = ""; [JsonPropertyName("expires_in_seconds")] public int ExpiresInSeconds { get; set; } public string Message { get; set; } = ""; }
    private sealed class VerifyResponse { public bool Verified { get; set; } [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = ""; }
    private sealed class ChallengeResponse { [JsonPropertyName("challenge_id")] public string ChallengeId { get; set; } = ""; public string Challenge { get; set; } = ""; }
    private sealed class EntitlementResponse { public SignedEntitlement? Entitlement { get; set; } }
    private sealed class ApiErrorEnvelope { public ApiError? Error { get; set; } }
    private sealed class ApiError { public string Message { get; set; } = ""; }
    /// <summary>
    /// Reports TrialExpired for every plan, carrying over whatever dates, plan and masked key are
    /// cached.
    /// </summary>
    private static IPVideoTranscoder.Models.LicenseStatus ExpiredStatus(LicenseStore store) =>
        new(IPVideoTranscoder.Models.LicenseState.TrialExpired, 0, "License unavailable or expired",
            store.Entitlement?.Claims.LicenseExpiresAt, store.Entitlement?.Claims.OfflineUntil,
            store.Entitlement?.Claims.Plan ?? "", MaskKey(store.LicenseKey));

    /// <summary>
    /// Lower-case hex SHA-256 of "machineGuid|manufacturer|product|processorCount". Unreadable
    /// values become empty strings, so a hash is always produced.
    /// </summary>
    private static string DeviceFingerprint()
    {
        var machineGuid = "";
        try
        {
            machineGuid = Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                "")?.ToString() ?? "";
        }
        catch { }

        var material =
            $"{machineGuid}|{ReadComputerValue("SystemManufacturer")}|{ReadComputerValue("SystemProductName")}|{Environment.ProcessorCount}";

        return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(material)))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Substring match on the lower-cased manufacturer and product text; for example, "VMware, Inc.
    /// VMware7,1" contains "vmware".
    /// </summary>
    private static bool DetectVirtualization()
    {
        var bios =
            $"{ReadComputerValue("SystemManufacturer")} {ReadComputerValue("SystemProductName")}"
                .ToLowerInvariant();

        return new[] { "virtual", "vmware", "virtualbox", "qemu", "kvm", "xen", "hyper-v" }
            .Any(bios.Contains);
    }
    
    /// <summary>
    /// Reads from the BIOS description key; a missing key, missing value or any error gives an
    /// empty string.
    /// </summary>
    private static string ReadComputerValue(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"HARDWARE\DESCRIPTION\System\BIOS",
                writable: false);
            return key?.GetValue(name)?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased; dashes, spaces and other punctuation are
    /// dropped.
    /// </summary>
    private static string NormalizeLicenseKey(string key) => new(key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Only an 18-character key is split into three groups of six; any other length is returned
    /// unchanged.
    /// </summary>
    private static string FormatLicenseKey(string normalized)
    {
        return normalized.Length != 18
            ? normalized
            : $"{normalized[..6]}-{normalized.Substring(6, 6)}-{normalized.Substring(12, 6)}";
    }
    /// <summary>
    /// Shows only the last four characters: "ABC123DEF456GHI789" becomes "••••••-••••••-I789". Keys
    /// shorter than four characters give an empty string.
    /// </summary>
    private static string MaskKey(string key) { var normalized = NormalizeLicenseKey(key); return normalized.Length < 4 ? "" : "••••••-••••••-" + normalized[^4..]; }
    /// <summary>
    /// Plans not listed are shown as their raw value.
    /// </summary>
    private static string PlanName(string plan) => plan switch { "monthly" => "Monthly", "annual" => "Annual", "perpetual" => "Perpetual", "trial" => "Seven-day trial", _=>plan };
    /// <summary>
    /// Uses the entry assembly's product version, with a fixed fallback when that version is null.
    /// </summary>
    private static string GetAppVersion()
    {
        return FileVersionInfo.GetVersionInfo(
                   Assembly.GetEntryAssembly()?.Location ?? "")
               .ProductVersion
               ?? "2.0.16";
    }

    /// <summary>
    /// Standard Base64 with the padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 30-character input gets 2 '=' signs, and a
        // length already divisible by four gets none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }

    /// <summary>
    /// A loose shape check: something, then "@", then something with a dot, and no spaces or extra
    /// "@".
    /// </summary>
    private static readonly Regex EmailRegexInstance = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant); private static Regex EmailRegex() => EmailRegexInstance;
    private static readonly Regex IsoCountryRegexInstance = new(@"^[A-Z]{2}$", RegexOptions.CultureInvariant); private static Regex IsoCountryRegex() => IsoCountryRegexInstance;
    /// <summary>
    /// A "+" followed by one to seven digits.
    /// </summary>
    private static readonly Regex DialCodeRegexInstance = new(@"^\+\d{1,7}$", RegexOptions.CultureInvariant); private static Regex DialCodeRegex() => DialCodeRegexInstance;
    private static readonly Regex OtpRegexInstance = new(@"^\d{6}$", RegexOptions.CultureInvariant); private static Regex OtpRegex() => OtpRegexInstance;
    /// <summary>
    /// Three dash-separated groups of six upper-case letters or digits, which is the form
    /// FormatLicenseKey produces.
    /// </summary>
    private static readonly Regex LicenseKeyRegexInstance = new(@"^[A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6}$", RegexOptions.CultureInvariant); private static Regex LicenseKeyRegex() => LicenseKeyRegexInstance;
}

/// <summary>
/// The server signature covers Payload; Claims is ignored by JSON and is filled only by a
/// successful VerifyEntitlement.
/// </summary>
public sealed class SignedEntitlement { public string Algorithm { get; set; } = ""; [JsonPropertyName("key_id")] public string KeyId { get; set; } = ""; public string Payload { get; set; } = ""; public string Signature { get; set; } = ""; [JsonIgnore] public EntitlementClaims Claims { get; set; } = new(); }
/// <summary>
/// Claims decoded from the payload; VerifyEntitlement checks the issuer, audience, status, nonce
/// and device key hash, and GetStatusAsync reads the plan and dates.
/// </summary>
public sealed class EntitlementClaims {
    [JsonPropertyName("iss")] public string Issuer { get; set; } = "";
    [JsonPropertyName("aud")] public string Audience { get; set; } = "";
    [JsonPropertyName("iat")] public DateTimeOffset IssuedAt { get; set; }
    [JsonPropertyName("exp")] public DateTimeOffset ExpiresAt { get; set; }
    [JsonPropertyName("device_key_hash")] public string DeviceKeyHash { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    [JsonPropertyName("license_status")] public string LicenseStatus { get; set; } = "";
    [JsonPropertyName("license_expires_at")] public DateTimeOffset? LicenseExpiresAt { get; set; }
    [JsonPropertyName("offline_until")] public DateTimeOffset OfflineUntil { get; set; }
    [JsonPropertyName("server_time")] public DateTimeOffset ServerTime { get; set; }
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
    [JsonPropertyName("minimum_app_version")] public string MinimumAppVersion { get; set; } = "";
}
/// <summary>
/// StatusCode is null when the failure did not come from an HTTP status, so IsTransientFailure
/// treats it as non-transient.
/// </summary>
public sealed class LicenseApiException(string message, HttpStatusCode? statusCode = null) : Exception(message) { public HttpStatusCode? StatusCode { get; } = statusCode; }
