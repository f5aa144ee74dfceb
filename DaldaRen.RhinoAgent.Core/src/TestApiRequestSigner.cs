/*
 * Builds request signatures: a header name derived from the path's MD5, and a SHA-256 hex digest
 * over sorted parameters, an optional body hash and a hash of the token. Without a token, the
 * visitor code stands in for it.
 */
namespace DaldaRen.RhinoAgent.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class TestApiRequestSigner
{
    public static string CreateSignatureHeaderName(string requestPath)
    {
        var pathHash = Md5Hex(requestPath);
        // Takes characters 5 and 6 of the lowercase MD5 hex, so a digest starting "0123456789"
        // gives "pn56".
        return "pn" + pathHash.Substring(5, 2);
    }

    public static string Sign(
        string token,
        string visitorCode,
        IReadOnlyDictionary<string, string> parameters,
        string? jsonBody = null)
    {
        // A null or empty token falls back to the visitor code.
        var signatureSeed = !string.IsNullOrEmpty(token)
            ? "daldaren" + token
            : "daldaren" + TrimVisitorCode(visitorCode);
        var tokenHash = Md5Hex(signatureSeed);
        // Ordinal key order makes the block independent of dictionary order, and pairs join with
        // no separator, so {b=2, a=1} gives "a=1b=2".
        var parameterBlock = string.Concat(
            parameters.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                      .Select(pair => pair.Key + "=" + pair.Value));
        // A null or empty body adds nothing to the signed text.
        var bodyHash = string.IsNullOrEmpty(jsonBody) ? string.Empty : Md5Hex(jsonBody);
        return Sha256Hex(parameterBlock + bodyHash + "daldaren" + tokenHash);
    }

    private static string TrimVisitorCode(string value)
    {
        // Drops the first and last characters, so "[abc]" becomes "abc". Values of two or fewer
        // characters pass through unchanged.
        return value.Length <= 2 ? value : value[1..^1];
    }

    private static string Md5Hex(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}

public enum GenerationWorkflow
{
    RenderCurrentView,
    TextToImage,
    ImageTo3D,
    TextTo3D
}
