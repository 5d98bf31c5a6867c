/*
 * Pins down two input checks used by updates. StrictUpdateJson reads only a flat JSON object with
 * unique string keys and string or non-negative integer values, within a byte limit.
 * PrivateUpdateUrl accepts only a presigned storage link for the given bucket under releases/,
 * with an exact set of signature parameters and an expiry that matches and has not passed.
 * Anything else throws InvalidDataException, except invalid UTF-8, which surfaces as an
 * ArgumentException.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace DesktopFir.Tests {
public class StrictUpdateJsonTests {
    static System.Collections.Generic.Dictionary<string, object> Read(string text) { return StrictUpdateJson.Read(Encoding.UTF8.GetBytes(text), 1024); }

    [Fact]
    public void ReadsFlatObjectOfStringsAndNumbers() {
        // Whitespace around the object, including a trailing CRLF, is allowed; integers come back
        // as long and escapes are decoded.
        var values = Read(" {\"version\":\"1.2.3\", \"size\":0,\"n\":9223372036854775807,\"s\":\"a\\u0041\\n\"}\r\n");
        Assert.Equal("1.2.3", values["version"]); Assert.Equal(0L, values["size"]);
        Assert.Equal(long.MaxValue, values["n"]); Assert.Equal("aA\n", values["s"]);
        Assert.Empty(Read("{}"));
    }

    /// <summary>
    /// Rows refuse, in turn: empty input, an array, an unclosed object, a trailing comma, trailing
    /// text, a duplicate key, a leading zero, a negative, a fraction, a value past long.MaxValue,
    /// literals, nesting, an unquoted key, a raw tab in a string, unknown and malformed escapes,
    /// and an unterminated string.
    /// </summary>
    [Theory]
    [InlineData("")] [InlineData("[]")] [InlineData("{\"a\":1")] [InlineData("{\"a\":1,}")] [InlineData("{\"a\":1} x")]
    [InlineData("{\"a\":1,\"a\":2}")] [InlineData("{\"a\":01}")] [InlineData("{\"a\":-1}")] [InlineData("{\"a\":1.5}")]
    [InlineData("{\"a\":9223372036854775808}")] [InlineData("{\"a\":true}")] [InlineData("{\"a\":null}")] [InlineData("{\"a\":{}}")]
    [InlineData("{a:1}")] [InlineData("{\"a\":\"x\ty\"}")] [InlineData("{\"a\":\"\\x\"}")] [InlineData("{\"a\":\"\\u00G0\"}")] [InlineData("{\"a\":\"x}")]
    public void RefusesAnythingButAFlatObject(string text) { Assert.Throws<InvalidDataException>(() => Read(text)); }

    [Fact]
    public void RefusesByteOrderMarkInvalidUtf8NullAndOversize() {
        Assert.Throws<InvalidDataException>(() => StrictUpdateJson.Read(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'{', (byte)'}' }, 10));
        // A lone 0xC3 lead byte is invalid UTF-8, and the strict decoder reports it through an
        // ArgumentException subtype instead of replacing it.
        Assert.ThrowsAny<ArgumentException>(() => StrictUpdateJson.Read(new byte[] { (byte)'{', (byte)'"', 0xC3, (byte)'"' }, 10));
        Assert.Throws<InvalidDataException>(() => StrictUpdateJson.Read(null, 10));
        // The seven-byte object is over a limit of six.
        Assert.Throws<InvalidDataException>(() => StrictUpdateJson.Read(Encoding.UTF8.GetBytes("{\"a\":1}"), 6));
    }
}

public class PrivateUpdateUrlTests {
    const string Host = "https://storage.yandexcloud.net/";
    const string Query = "X-Amz-Algorithm=AWS4-HMAC-SHA256&X-Amz-Credential=AKEY%2F20261214%2Fru-central1%2Fs3%2Faws4_request&X-Amz-Date=20261214T060000Z&X-Amz-Expires=300&X-Amz-SignedHeaders=host&X-Amz-Signature=" + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string Good = Host + "rendano-updates/releases/1.2.3/Rendano-setup.exe?" + Query;
    /// <summary>
    /// Five minutes after the X-Amz-Date in Query, matching X-Amz-Expires=300.
    /// </summary>
    static readonly long Expires = new DateTimeOffset(2026, 12, 14, 6, 5, 0, TimeSpan.Zero).ToUnixTimeSeconds();

    [Fact]
    public void AcceptsPresignedLinkAndReturnsItUnchanged() {
        // Validate returns the very same string, so the caller uses the link exactly as signed; a
        // current time one second before expiry still passes.
        Assert.Same(Good, PrivateUpdateUrl.Validate(Good, "rendano-updates", Expires, Expires - 1));
        // Only these known extra parameters may follow the signed ones.
        string extras = Good + "&x-id=GetObject&response-content-disposition=attachment&X-Amz-Content-Sha256=UNSIGNED-PAYLOAD";
        Assert.Equal(extras, PrivateUpdateUrl.Validate(extras, "rendano-updates", Expires, 0));
    }

    [Theory]
    [InlineData("http://storage.yandexcloud.net/rendano-updates/releases/a.exe?")]
    [InlineData("https://storage.yandexcloud.net.example/rendano-updates/releases/a.exe?")]
    [InlineData(Host + "other-bucket/releases/a.exe?")]
    [InlineData(Host + "rendano-updates/builds/a.exe?")]
    [InlineData(Host + "rendano-updates/releases/../a.exe?")]
    [InlineData(Host + "rendano-updates/releases//a.exe?")]
    [InlineData(Host + "rendano-updates/releases/a%2Eexe?")]
    [InlineData(Host + "rendano-updates/releases/a.exe")]
    public void RefusesOtherHostsBucketsAndKeys(string prefix) {
        // Every prefix but the last gets the valid query, so only the scheme, host, bucket or key
        // differs; the last row has no query at all.
        string url = prefix.EndsWith("?") ? prefix + Query : prefix;
        Assert.Throws<InvalidDataException>(() => PrivateUpdateUrl.Validate(url, "rendano-updates", Expires, 0));
    }

    /// <summary>
    /// Each row alters one thing: the expiry value or its format, the algorithm, the signed
    /// headers, the case of the signature hex, the credential date against X-Amz-Date, the region,
    /// parameter-name case, percent-encoding inside the credential, a repeated parameter, an
    /// unknown or write parameter, a fragment or a second question mark.
    /// </summary>
    [Theory]
    [InlineData("X-Amz-Expires=300", "X-Amz-Expires=301")] [InlineData("X-Amz-Expires=300", "X-Amz-Expires=0300")]
    [InlineData("AWS4-HMAC-SHA256", "AWS4-HMAC-SHA1")] [InlineData("=host", "=host%3Brange")]
    [InlineData("Signature=0123", "Signature=0A23")] [InlineData("%2F20261214%2F", "%2F20261215%2F")]
    [InlineData("ru-central1", "us-east-1")] [InlineData("X-Amz-Date=", "x-amz-date=")] [InlineData("AKEY%2F", "AK%2541EY%2F")]
    [InlineData("&X-Amz-Signature", "&X-Amz-Algorithm=AWS4-HMAC-SHA256&X-Amz-Signature")]
    [InlineData("&X-Amz-SignedHeaders=host", "&X-Amz-SignedHeaders=host&X-Amz-Unknown=1")]
    [InlineData("&X-Amz-SignedHeaders=host", "&x-id=PutObject&X-Amz-SignedHeaders=host")]
    [InlineData("&X-Amz-SignedHeaders=host", "&X-Amz-SignedHeaders=host#f")]
    [InlineData("&X-Amz-SignedHeaders=host", "&X-Amz-SignedHeaders=host?")]
    public void RefusesAlteredSignatureParameters(string from, string to) {
        Assert.Throws<InvalidDataException>(() => PrivateUpdateUrl.Validate(Good.Replace(from, to), "rendano-updates", Expires, 0));
    }

    /// <summary>
    /// The first row's expiry does not match the link and the second has been reached; the rest
    /// keep time valid but use bucket names that are too short, upper-case, or contain ".." or
    /// ".-".
    /// </summary>
    [Theory]
    [InlineData("rendano-updates", 1, 0)] [InlineData("rendano-updates", 0, 0)]
    [InlineData("ab", 0, -1)] [InlineData("Rendano-updates", 0, -1)] [InlineData("rendano..updates", 0, -1)] [InlineData("rendano.-updates", 0, -1)]
    public void RefusesWrongExpiryExpiredLinksAndBadBuckets(string bucket, long shift, long age) {
        // The bucket is swapped in both the URL and the expected name, so only the naming rule can
        // fail.
        Assert.Throws<InvalidDataException>(() => PrivateUpdateUrl.Validate(Good.Replace("rendano-updates", bucket), bucket, Expires + shift, Expires + age));
    }
}
}
