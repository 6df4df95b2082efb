/*
 * Checks signed license tokens against an embedded RSA public key and reads their claims.
 * ValidateLicenseToken checks the signature and, optionally, the lifetime. It returns the claims
 * or null, and it reports the expiry when the token failed for being expired. IsValid enforces
 * expiry and compares the email, host, application and version claims with the caller's values.
 * GetRegistrationKeyInfo skips the expiry check and returns the claims. Both parse a separate
 * "expires" claim into a DateTime.
 */
using System;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Globalization;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;

namespace MiroRen;

public class RegistrationKeyValidator
{
    RSA _publicRSA;
    /// <summary>
    /// PEM public key that every token signature must verify against. Only the constructor reads
    /// it.
    /// </summary>
    private static readonly string PublicKey = @"
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA2UC0EwkJc6u61Bk/Ee51vme9+C5qFkcm
TQnDUA1i1xBxDjEQ7POiSrf4R79JoVbhx3cnxbKYvrO7GcyQmX4f0C7lK5i/GUuDsB3Mc7o/t+w5
H27/hGVrSpMoyudT3dsSgEP10vBdwocwxYHt5SBVOCVd4x8ewA8JxsVtv144xwKRMXlXNz3NjPyO
jMk+gXNlxmSui+xZW2UHDSOWB24M40LUUW8b5z/VgV5ZbYgJki6DKXRWFsBZPJcxbH6IYMFVZ4PQ
mCwAzGarQ3pn9D8j9tOSJdKsZuvyHPbYuIEy0XQ8Tu5H6lSnZIeAj9T0sfTID3RrSBDosy3JMgei
y5mM4QIDAQAB
-----END PUBLIC KEY-----";

    public RegistrationKeyValidator()
    {
        _publicRSA = RSA.Create();
        _publicRSA.ImportFromPem(PublicKey.AsSpan());
    }

    /// <summary>
    /// Returns the claims as a principal when the signature verifies and, if validateExpiryDate is
    /// true, the token is not expired; otherwise it returns null. Issuer and audience are not
    /// checked, and a token without an expiration time is accepted.
    /// </summary>
    public ClaimsPrincipal? ValidateLicenseToken(string jwt, out DateTime? expireDate, bool validateExpiryDate = true)
    {
        expireDate = null;

        // Validate the token
        TokenValidationParameters tokenValidationParameters = new()
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = validateExpiryDate, //false means token can be expired
            RequireExpirationTime = false,
            IssuerSigningKey = new RsaSecurityKey(_publicRSA)
        };

        var validation = new JsonWebTokenHandler().ValidateTokenAsync(jwt, tokenValidationParameters).GetAwaiter().GetResult();
        if (validation.IsValid)
        {
            return new ClaimsPrincipal(validation.ClaimsIdentity);
        }
        else
        {
            // Only an expiry failure fills expireDate. A bad signature or a malformed token leaves
            // it null, which is how callers tell an expired key from an invalid one.
            var exception = validation.Exception as SecurityTokenExpiredException;
            if (exception is not null)
            {
                expireDate = exception.Expires;
            }
            return null;
        }
    }

    /// <summary>
    /// Accepts a key only if it is unexpired and each non-null expected value equals the matching
    /// claim; a null argument skips that comparison. Email is compared case-insensitively and the
    /// others exactly, so a missing claim fails against any non-null expected value.
    /// </summary>
    public bool IsValid(string email, string hostId, string appId, string version, string? registrationKey, out DateTime? expiry)
    {
        expiry = null;
        var tokenValidation = ValidateLicenseToken(registrationKey, out var expireDate, true);
        if (tokenValidation is not null)
        {
            var signer = tokenValidation.FindFirst("email")?.Value;
            var hostSigner = tokenValidation.FindFirst("hostId")?.Value;
            var appSigner = tokenValidation.FindFirst("applicationId")?.Value;
            var versionSigner = tokenValidation.FindFirst("applicationVersion")?.Value;
            var expiresSigner = tokenValidation.FindFirst("expires")?.Value;

            if ((email is not null && email.ToLower() != signer?.ToLower()) ||
                (hostId is not null && hostId != hostSigner) ||
                (appId is not null && appId != appSigner) ||
                (version is not null && version != versionSigner))
            {
                Logger.LogWarning("License failed hostId, appId and version check");
                Logger.LogDebug("  Email: " + email + " - " + signer);
                Logger.LogDebug("  Host: " + hostId + " - " + hostSigner);
                Logger.LogDebug("  App: " + appId + " - " + appSigner);
                Logger.LogDebug("  Version: " + version + " - " + versionSigner);
                return false;
            }
            Logger.LogInformation($"Valid license for {appId} {version} on {hostId}, for {email}. Expires:{expiresSigner}");
            // The expires claim is separate from the token's own lifetime and is parsed as
            // dd.MM.yyyy in the invariant culture. A value in another layout only logs a warning,
            // leaving expiry null while the key still counts as valid.
            if (expiresSigner != null)
            {
                try
                {
                    expiry = DateTime.ParseExact(expiresSigner, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Unable to pass date. Exception: " + ex.Message);
                }
            }
            return true;
        }
        else if (expireDate.HasValue)
        {
            Logger.LogInformation($"License expired on {expireDate:g}");
        }
        else
        {
            Logger.LogInformation("License invalid.");
        }
        return false;
    }
    /// <summary>
    /// Reads a key's claims without enforcing expiry, so an expired but correctly signed key still
    /// returns true with its values. RegistrationService compares those values itself.
    /// </summary>
    public bool GetRegistrationKeyInfo(string registrationKey, out string hostId, out string appId, out string version, out string email, out DateTime? expiry)
    {
        expiry = null;
        var tokenValidation = ValidateLicenseToken(registrationKey, out var expireDate, false);
        if (tokenValidation is not null)
        {
            email = tokenValidation.FindFirst("email")?.Value;
            hostId = tokenValidation.FindFirst("hostId")?.Value;
            appId = tokenValidation.FindFirst("applicationId")?.Value;
            version = tokenValidation.FindFirst("applicationVersion")?.Value;
            string? expires = tokenValidation.FindFirst("expires")?.Value;
            Logger.LogInformation($"Valid license for {appId} {version} on {hostId}, for {email}. Expires:{expires}");
            if (expires != null)
            {
                try
                {
                    expiry = DateTime.ParseExact(expires, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Unable to pass date. Exception: " + ex.Message);
                }
            }
            return true;
        }
        else
        {
            hostId = string.Empty;
            appId = string.Empty;
            version = string.Empty;
            email = string.Empty;
            // On failure every string output is empty, and expiry takes whatever expiry date the
            // validation reported.
            expiry = expireDate;
        }
        if (expireDate.HasValue)
        {
            Logger.LogInformation($"RegistrationKey expired.");
        }
        else
        {
            Logger.LogInformation($"RegistrationKey invalid.");
        }
        return false;
    }
}
