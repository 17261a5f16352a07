/*
 * Checks signed license tokens of three dot-separated parts against a configured ECDSA P-256
 * public key and turns the signed JSON payload into a validation result. Validate runs fixed gates
 * in order: size and key presence, token shape, Base64Url decoding, payload and signature sizes,
 * signature verification over the raw payload bytes, then JSON parsing and claim checks. No JSON
 * is parsed until the signature has passed. Each failing gate returns a Fail result with a short
 * code and the Invalid state. The exception is an expired license, which returns the Expired state
 * with its payload. Success returns Pro with the parsed feature set.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using StoragePilot.Core.Enums;
using StoragePilot.Core.Interfaces;
using StoragePilot.Core.Models;

namespace StoragePilot.Infrastructure.Services;

/// <summary>
/// Verifies StoragePilot signed Pro license tokens.
///
/// Format:
/// SP2.{payloadBase64Url}.{signatureBase64Url}
///
/// The private signing key must never be embedded in this application.
/// This verifier accepts only the configured production public key.
/// </summary>
public sealed class SignedLicenseTokenVerifier : ILicenseTokenVerifier
{
    /// <summary>
    /// Applies only to the issue time: with utcNow at 12:00, an IssuedAtUtc of 12:04 passes and
    /// 12:06 fails. Expiry gets no such allowance.
    /// </summary>
    private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Measured in characters on the trimmed token, before any splitting or decoding.
    /// </summary>
    private const int MaxTokenLength = 16 * 1024;
    /// <summary>
    /// Checked against the decoded payload bytes, not the encoded text.
    /// </summary>
    private const int MaxPayloadBytes = 8 * 1024;

    private readonly string _publicKeyPem;

    /// <summary>
    /// Production default.
    ///
    /// Kept explicitly empty/unconfigured until the real public key is generated.
    /// Development/test code can use the public-key constructor with a fixed test key.
    /// </summary>
    public SignedLicenseTokenVerifier() : this("")
    {
    }

    /// <summary>
    /// Development/test constructor.
    /// </summary>
    public SignedLicenseTokenVerifier(string publicKeyPem)
    {
        // A null key becomes empty, and surrounding whitespace is trimmed before the PEM is ever
        // imported.
        _publicKeyPem = publicKeyPem?.Trim() ?? string.Empty;
    }

    public LicenseValidationResult Validate(string token, DateTimeOffset utcNow)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return LicenseValidationResult.Fail(
                "empty",
                "Enter a signed license token.",
                LicenseState.Invalid);
        }

        // Every later check works on the trimmed token, so leading or trailing whitespace from
        // pasting is ignored.
        var trimmedToken = token.Trim();

        if (trimmedToken.Length > MaxTokenLength)
        {
            return LicenseValidationResult.Fail(
                "too_large",
                "The license token is larger than the supported format.",
                LicenseState.Invalid);
        }

        // A blank key rejects every token here, before the token is split or decoded.
        if (string.IsNullOrWhiteSpace(_publicKeyPem))
        {
            return LicenseValidationResult.Fail(
                "verification_key_not_configured",
                "This build does not yet contain the production license verification key.",
                LicenseState.Invalid);
        }

        // A token with extra dots splits into more than three parts and fails the shape check. An
        // empty part passes here, but DecodeBase64Url rejects it.
        var segments = trimmedToken.Split('.');

        // The prefix match is ordinal and case-sensitive, so sp2 is rejected.
        if (segments.Length != 3 ||
            !string.Equals(segments[0], "SP2", StringComparison.Ordinal))
        {
            return LicenseValidationResult.Fail(
                "format",
                "The license token format is not supported.",
                LicenseState.Invalid);
        }

        byte[] payloadBytes;
        byte[] signatureBytes;

        try
        {
            payloadBytes = DecodeBase64Url(segments[1]);
            signatureBytes = DecodeBase64Url(segments[2]);
        }
        catch (FormatException)
        {
            return LicenseValidationResult.Fail(
                "encoding",
                "The license token encoding is invalid.",
                LicenseState.Invalid);
        }

        if (payloadBytes.Length == 0 || payloadBytes.Length > MaxPayloadBytes)
        {
            return LicenseValidationResult.Fail(
                "payload_size",
                "The license payload size is invalid.",
                LicenseState.Invalid);
        }

        // A P-256 signature in IEEE P1363 form is r and s at 32 bytes each. Any other length,
        // including a DER-encoded signature, is rejected before the key is imported.
        if (signatureBytes.Length != 64)
        {
            return LicenseValidationResult.Fail(
                "signature_format",
                "The license signature format is invalid.",
                LicenseState.Invalid);
        }

        try
        {
            using var ecdsa = ECDsa.Create();

            // The key is parsed from PEM on every call, and the instance is disposed when the
            // block ends.
            ecdsa.ImportFromPem(_publicKeyPem);

            // Requiring KeySize 256 rejects P-384 and P-521 keys.
            if (ecdsa.KeySize != 256)
            {
                return LicenseValidationResult.Fail(
                    "key_type",
                    "The configured license verification key is not P-256.",
                    LicenseState.Invalid);
            }

            // Verification covers the decoded payload bytes, not their Base64Url text. It uses
            // SHA-256 and the fixed-field format that matches the 64-byte check above.
            var signatureIsValid = ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            if (!signatureIsValid)
            {
                return LicenseValidationResult.Fail(
                    "signature",
                    "The license signature is not valid.",
                    LicenseState.Invalid);
            }
        }
        catch (CryptographicException)
        {
            // A CryptographicException from key import or verification is reported as a key
            // problem, not a token problem.
            return LicenseValidationResult.Fail(
                "verification_key",
                "The embedded license verification key is invalid.",
                LicenseState.Invalid);
        }

        SignedLicensePayload? payload;

        try
        {
            // Deserialized straight from the UTF-8 bytes with default serializer options.
            payload = JsonSerializer.Deserialize<SignedLicensePayload>(payloadBytes);
        }
        catch (JsonException)
        {
            return LicenseValidationResult.Fail(
                "payload_json",
                "The signed license payload is malformed.",
                LicenseState.Invalid);
        }

        // A payload that is the JSON literal null deserializes to null.
        if (payload is null)
        {
            return LicenseValidationResult.Fail(
                "payload_missing",
                "The signed license payload is missing.",
                LicenseState.Invalid);
        }

        if (payload.Version != 1)
        {
            return LicenseValidationResult.Fail(
                "version",
                "This license was issued for an unsupported license format version.",
                LicenseState.Invalid);
        }

        // Product and edition are compared ordinally, so case must match exactly.
        if (!string.Equals(
                payload.Product,
                "storagepilot",
                StringComparison.Ordinal))
        {
            return LicenseValidationResult.Fail(
                "product",
                "This license was issued for a different product.",
                LicenseState.Invalid);
        }

        if (!string.Equals(
                payload.Edition,
                "pro",
                StringComparison.Ordinal))
        {
            return LicenseValidationResult.Fail(
                "edition",
                "This build does not support the edition in this license.",
                LicenseState.Invalid);
        }

        // The parsed value is discarded; the id only has to be GUID text.
        if (!Guid.TryParse(payload.LicenseId, out _))
        {
            return LicenseValidationResult.Fail(
                "license_id",
                "The license identifier is invalid.",
                LicenseState.Invalid);
        }

        // An unset issue time (the DateTimeOffset default) fails, as does one later than utcNow
        // plus the clock skew.
        if (payload.IssuedAtUtc == default ||
            payload.IssuedAtUtc > utcNow + AllowedClockSkew)
        {
            return LicenseValidationResult.Fail(
                "issued_at",
                "The license issue time is invalid for the current system clock.",
                LicenseState.Invalid);
        }

        // Without an expiry, no time limit is applied.
        if (payload.ExpiresAtUtc is not null)
        {
            if (payload.ExpiresAtUtc.Value <= payload.IssuedAtUtc)
            {
                return LicenseValidationResult.Fail(
                    "expiry_order",
                    "The license expiry time is invalid.",
                    LicenseState.Invalid);
            }

            // An expiry equal to utcNow already counts as expired.
            if (payload.ExpiresAtUtc.Value <= utcNow)
            {
                // This result carries the parsed payload alongside the Expired state.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    State = LicenseState.Expired,
                    Code = "expired",
                    Message = "This license has expired.",
                    Payload = payload
                };
            }
        }

        // Only non-blank references are length-checked, so a whitespace-only value of any length
        // passes.
        if (!string.IsNullOrWhiteSpace(payload.CustomerRef) &&
            payload.CustomerRef.Length > 128)
        {
            return LicenseValidationResult.Fail(
                "customer_ref",
                "The license customer reference is too long.",
                LicenseState.Invalid);
        }

        // A set, so repeated feature claims collapse to one entry.
        var features = new HashSet<FeatureFlag>();

        // A missing list fails, but an empty list passes and yields a Pro result with no features.
        if (payload.Features is null)
        {
            return LicenseValidationResult.Fail(
                "features",
                "The signed license feature list is missing.",
                LicenseState.Invalid);
        }

        foreach (var rawFeature in payload.Features)
        {
            // Names must match case exactly. TryParse also accepts numeric text, which IsDefined
            // then rejects unless it equals a declared value. A single unknown claim fails the
            // whole token.
            if (string.IsNullOrWhiteSpace(rawFeature) ||
                !Enum.TryParse<FeatureFlag>(rawFeature, ignoreCase: false, out var flag) ||
                !Enum.IsDefined(flag))
            {
                return LicenseValidationResult.Fail(
                    "feature",
                    $"The signed license contains an unknown feature claim: '{rawFeature}'.",
                    LicenseState.Invalid);
            }

            features.Add(flag);
        }

        return new LicenseValidationResult
        {
            IsValid = true,
            State = LicenseState.Pro,
            Code = "valid",
            Message = "Signed Pro license verified.",
            Payload = payload,
            EnabledFeatures = features
        };
    }

    /// <summary>
    /// Standard Base64 with padding dropped and + and / replaced: bytes FB FF give +/8= and then
    /// -_8.
    /// </summary>
    internal static string EncodeBase64Url(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    internal static byte[] DecodeBase64Url(string value)
    {
        // Empty input throws FormatException, which Validate maps to the encoding failure.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new FormatException("Empty Base64Url value.");
        }

        var normalized = value
            .Replace('-', '+')
            .Replace('_', '/');

        // Restores padding from the length: -_8 has length 3, becomes +/8= and decodes to FB FF. A
        // remainder of 1 is never valid Base64.
        normalized = (normalized.Length % 4) switch
        {
            0 => normalized,
            2 => normalized + "==",
            3 => normalized + "=",
            _ => throw new FormatException("Invalid Base64Url length.")
        };

        // Invalid characters also raise FormatException here.
        return Convert.FromBase64String(normalized);
    }
}
