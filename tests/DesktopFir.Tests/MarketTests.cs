/*
 * Tests the market clients' strict readers and rules without a network. The readers cover inbox,
 * blacklist and publication-batch replies. The rules cover email, nickname and service address,
 * along with the encrypted session file. Further tests check which failures count as temporary,
 * how failures are worded, and the card grid's column maths with its saved size preference. Reply
 * tests build dictionaries from inline JSON. Account and card tests work in their own temporary
 * folder, which is deleted on dispose. AdoptSession is private and is reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace DesktopFir.Tests {
public class MarketReplyTests {
    /// <summary>
    /// Two well-formed lowercase ids: A is used for items, B as a valid cursor, and uppercase A
    /// shows that case matters.
    /// </summary>
    const string A = "0f8fad5b-d9cb-469f-a165-70867728950e", B = "7c9e6679-7425-40de-944b-e07fc1f90ae7";
    /// <summary>
    /// Single quotes become double quotes so JSON can be written inline in C# strings; text values
    /// therefore cannot contain apostrophes.
    /// </summary>
    static D J(string json) { return new JavaScriptSerializer().Deserialize<D>(json.Replace('\'', '"')); }

    [Fact]
    public void InboxReaderAcceptsAPageOfLetters() {
        var page = MarketAccountClient.ReadInbox(J("{'next':'c:2','unread':1,'items':[{'id':'" + A + "','subject':'S','text':'T','created':1765000000000,'readAt':null}]}"));
        Assert.Equal("c:2", page.Next); Assert.Equal(1, page.Unread);
        // A null readAt comes back as 0.
        Assert.Equal(A, page.Items[0].Id); Assert.Equal(1765000000000, page.Items[0].Created); Assert.Equal(0, page.Items[0].ReadAt);
    }

    /// <summary>
    /// Refused in turn: a repeated id, a negative created time, a letter without its readAt key, a
    /// cursor containing a space, a negative unread count and a page without items.
    /// </summary>
    [Theory]
    [InlineData("{'next':'','unread':0,'items':[{'id':'" + A + "','subject':'S','text':'T','created':1,'readAt':null},{'id':'" + A + "','subject':'S','text':'T','created':1,'readAt':null}]}")]
    [InlineData("{'next':'','unread':0,'items':[{'id':'" + A + "','subject':'S','text':'T','created':-1,'readAt':null}]}")]
    [InlineData("{'next':'','unread':0,'items':[{'id':'" + A + "','subject':'S','text':'T','created':1}]}")]
    [InlineData("{'next':'a b','unread':0,'items':[]}")]
    [InlineData("{'next':'','unread':-1,'items':[]}")]
    [InlineData("{'next':'','unread':0}")]
    public void InboxReaderRefusesMalformedPages(string json) { Assert.Throws<InvalidDataException>(() => MarketAccountClient.ReadInbox(J(json))); }

    [Fact]
    public void BlacklistReaderAcceptsAPageAndRefusesRepeatsAndForeignIds() {
        var page = MarketAccountClient.ReadBlacklistPage(J("{'next':'" + B + "','items':[{'id':'" + A + "','title':'Ель','author':'Аня'}]}"));
        Assert.Equal(B, page.Next); Assert.Equal("Аня", page.Items[0].Author);
        // A repeated id, an id in uppercase and the cursor x are each refused, while B is accepted
        // as a cursor.
        Assert.Throws<InvalidDataException>(() => MarketAccountClient.ReadBlacklistPage(J("{'next':'','items':[{'id':'" + A + "','title':'','author':''},{'id':'" + A + "','title':'','author':''}]}")));
        Assert.Throws<InvalidDataException>(() => MarketAccountClient.ReadBlacklistPage(J("{'next':'','items':[{'id':'" + A.ToUpperInvariant() + "','title':'','author':''}]}")));
        Assert.Throws<InvalidDataException>(() => MarketAccountClient.ReadBlacklistPage(J("{'next':'x','items':[]}")));
    }

    [Fact]
    public void PublicationBatchReaderWantsOnePendingRowPerItem() {
        // The second argument is the expected item count. The reply must list exactly that many
        // distinct ids, all pending. A missing published field reads as false, while a non-boolean
        // one is refused.
        var batch = MarketNetworkClient.ReadPublicationBatch(J("{'items':[{'id':'" + A + "','status':'pending','published':true},{'id':'" + B + "','status':'pending','published':true}]}"), 2);
        Assert.Equal(new[] { A, B }, batch.Ids); Assert.True(batch.Published);
        Assert.False(MarketNetworkClient.ReadPublicationBatch(J("{'items':[{'id':'" + A + "','status':'pending'}]}"), 1).Published);
        Assert.Throws<InvalidDataException>(() => MarketNetworkClient.ReadPublicationBatch(J("{'items':[{'id':'" + A + "','status':'pending'}]}"), 2));
        Assert.Throws<InvalidDataException>(() => MarketNetworkClient.ReadPublicationBatch(J("{'items':[{'id':'" + A + "','status':'rejected'}]}"), 1));
        Assert.Throws<InvalidDataException>(() => MarketNetworkClient.ReadPublicationBatch(J("{'items':[{'id':'" + A + "','status':'pending'},{'id':'" + A + "','status':'pending'}]}"), 2));
        Assert.Throws<InvalidDataException>(() => MarketNetworkClient.ReadPublicationBatch(J("{'items':[{'id':'" + A + "','status':'pending','published':'yes'}]}"), 1));
    }
}

public class MarketAccountRuleTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "fir-market-" + Guid.NewGuid().ToString("N"));
    public MarketAccountRuleTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Only the bare address passes; a display name, the host localhost, a space and empty input
    /// are refused.
    /// </summary>
    [Theory]
    [InlineData("anna@example.org", true)]
    [InlineData("Anna <anna@example.org>", false)]
    [InlineData("anna@localhost", false)]
    [InlineData("anna example@example.org", false)]
    [InlineData("", false)]
    public void EmailRule(string email, bool valid) { Assert.Equal(valid, MarketAccountClient.ValidEmail(email)); }

    /// <summary>
    /// Outer spaces are trimmed and inner runs collapse to one, while Cyrillic, digits and
    /// underscore are kept. Refused: two characters, only underscores, a tab, angle brackets and 25
    /// characters.
    /// </summary>
    [Theory]
    [InlineData("  ab   c ", "ab c")]
    [InlineData("Ёлка_2026", "Ёлка_2026")]
    [InlineData("ab", null)]
    [InlineData("___", null)]
    [InlineData("tab\there", null)]
    [InlineData("a<b>c", null)]
    [InlineData("abcdefghijklmnopqrstuvwxy", null)]
    public void NicknameRule(string input, string normal) {
        if (normal == null) Assert.Throws<ArgumentException>(() => MarketAccountClient.NormalizeNickname(input));
        else Assert.Equal(normal, MarketAccountClient.NormalizeNickname(input));
    }

    /// <summary>
    /// Each address breaks one condition: plain http, an explicit port, a path, a query, user info,
    /// and the host localhost.
    /// </summary>
    [Theory]
    [InlineData("http://market.example/")]
    [InlineData("https://market.example:8443/")]
    [InlineData("https://market.example/v1/")]
    [InlineData("https://market.example/?a=1")]
    [InlineData("https://user@market.example/")]
    [InlineData("https://localhost/")]
    public void ServiceAddressMustBeAnHttpsRootOnADnsName(string address) {
        Assert.Throws<ArgumentException>(() => new MarketAccountClient(new Uri(address), null));
    }

    [Fact]
    public void ShippedConfigNamesTheServiceAndNoConfigMeansNotConfigured() {
        // The parameterless constructor takes the shipped address. A null address gives a client
        // that is not configured, and a request then fails with code not_configured.
        Assert.Equal("https://market.rendano.example/", new MarketAccountClient().CatalogOrigin);
        var none = new MarketAccountClient(null, null);
        Assert.False(none.IsConfigured);
        var error = Assert.Throws<MarketServiceException>(() => none.MarketRequest("/v1/catalog", null, false));
        Assert.Equal("not_configured", error.Code);
    }

    [Fact]
    public void SessionFileRoundTripsForItsOwnServiceOnly() {
        string path = Path.Combine(dir, "market-session.bin");
        var client = new MarketAccountClient(new Uri("https://market.example/"), path);
        // AdoptSession is private, so it is invoked by reflection and its exceptions arrive
        // wrapped in TargetInvocationException.
        MethodInfo adopt = typeof(MarketAccountClient).GetMethod("AdoptSession", BindingFlags.NonPublic | BindingFlags.Instance);
        var bad = new D { { "token", "short" }, { "nickname", "Аня" }, { "id", "0f8fad5b-d9cb-469f-a165-70867728950e" } };
        // A five-character token is refused, leaving the client signed out and no file written.
        Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => adopt.Invoke(client, new object[] { bad, "anna@example.org" })).InnerException);
        Assert.False(client.LoggedIn); Assert.False(File.Exists(path));
        // A 43-character token is accepted and persisted, so a new client on the same origin
        // starts signed in with the same id, nickname and email.
        bad["token"] = new string('t', 43);
        adopt.Invoke(client, new object[] { bad, "anna@example.org" });
        var again = new MarketAccountClient(new Uri("https://market.example/"), path);
        Assert.True(again.LoggedIn);
        Assert.Equal(new[] { "0f8fad5b-d9cb-469f-a165-70867728950e", "Аня", "anna@example.org" }, new[] { again.AccountId, again.Nickname, again.Email });
        // A client for another service reads the same file as signed out.
        Assert.False(new MarketAccountClient(new Uri("https://other.example/"), path).LoggedIn);
        // A session that decrypts but lacks its token starts signed out.
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"origin\":\"https://market.example/\"}"),
            Encoding.UTF8.GetBytes("Rendano market 1"), DataProtectionScope.CurrentUser));
        Assert.False(new MarketAccountClient(new Uri("https://market.example/"), path).LoggedIn);
    }
}

public class MarketConnectionPolicyTests {
    [Fact]
    public void OnlyGatewayFailuresAndTransportDropsAreRetried() {
        // Only 503 among statuses and a timeout among transport errors count as temporary; 500,
        // 429, a trust failure and unreadable data do not.
        Assert.True(MarketConnectionPolicy.Temporary(new MarketServiceException("busy", 503)));
        Assert.False(MarketConnectionPolicy.Temporary(new MarketServiceException("busy", 500)));
        Assert.False(MarketConnectionPolicy.Temporary(new MarketServiceException("rate_limit", 429)));
        Assert.True(MarketConnectionPolicy.Temporary(new WebException("t", WebExceptionStatus.Timeout)));
        Assert.False(MarketConnectionPolicy.Temporary(new WebException("t", WebExceptionStatus.TrustFailure)));
        Assert.False(MarketConnectionPolicy.Temporary(new InvalidDataException()));
        // GuestCatalog accepts the path /v1/catalog with or without a query but not a longer
        // segment such as /v1/catalogs, and is false when its last argument is true.
        Assert.True(MarketConnectionPolicy.GuestCatalog("/v1/catalog?sort=date", false, false));
        Assert.False(MarketConnectionPolicy.GuestCatalog("/v1/catalogs", false, false));
        Assert.False(MarketConnectionPolicy.GuestCatalog("/v1/catalog", false, true));
    }

    [Fact]
    public void MessagesNameTheFailure() {
        // The invalid_cursor code is worded by its code even under status 503. Other cases are
        // worded by status or exception kind, and an unlisted status such as 502 appears in the
        // text.
        Assert.StartsWith("Страница поиска устарела", MarketConnectionPolicy.Message(new MarketServiceException("invalid_cursor", 503)));
        Assert.StartsWith("Сеанс рынка истёк", MarketConnectionPolicy.Message(new MarketServiceException("x", 401)));
        Assert.StartsWith("Слишком много запросов", MarketConnectionPolicy.Message(new MarketServiceException("x", 429)));
        Assert.Contains("HTTP 502", MarketConnectionPolicy.Message(new MarketServiceException("x", 502)));
        Assert.StartsWith("Рынок отклонил поиск", MarketConnectionPolicy.Message(new MarketServiceException("x", 400)));
        Assert.StartsWith("Рынок не ответил вовремя", MarketConnectionPolicy.Message(new WebException("t", WebExceptionStatus.Timeout)));
        Assert.StartsWith("Не удалось подключиться", MarketConnectionPolicy.Message(new WebException("t", WebExceptionStatus.ConnectFailure)));
        Assert.StartsWith("Не удалось прочитать ответ", MarketConnectionPolicy.Message(new InvalidDataException()));
    }
}

public class MarketCardLayoutTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "fir-cards-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The constructor creates no folder, so Dispose deletes it only when it exists.
    /// </summary>
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void WholeCardsFillTheRowWithoutAGutter() {
        // 620 fits four cards of 146 (584) but not five (730), and the card width stays 146.
        var layout = MarketTileLayout.ForWidth(620, 146);
        Assert.Equal(4, layout.Columns); Assert.Equal(146, layout.CardWidth);
        var odd = MarketTileLayout.ForWidth(700, 160);
        double row = 0;
        // At a scale of 1.25 the column widths add up to Columns × CardWidth to nine decimal
        // places. Column i has the width of column i + Columns, so widths repeat on every row.
        for (int i = 0; i < odd.Columns; i++) row += odd.ColumnWidth(i, 1.25);
        Assert.Equal(odd.Columns * odd.CardWidth, row, 9);
        Assert.Equal(odd.ColumnWidth(1, 1.25), odd.ColumnWidth(1 + odd.Columns, 1.25));
        // A NaN width, or one narrower than a card, still gives one column.
        Assert.Equal(1, MarketTileLayout.ForWidth(double.NaN, 146).Columns);
        Assert.Equal(1, MarketTileLayout.ForWidth(100, 146).Columns);
        // Preferred of 1000 is capped at Maximum, and an infinite width falls back to
        // DefaultWidth.
        Assert.Equal(MarketTileLayout.Maximum, MarketTileLayout.Preferred(1000));
        Assert.Equal(MarketTileLayout.DefaultWidth, MarketTileLayout.Preferred(double.PositiveInfinity));
    }

    [Fact]
    public void CardSizePreferenceIsSavedRoundedAndReadStrictly() {
        string path = Path.Combine(dir, "market-card-size.txt");
        // A missing file reads as DefaultWidth.
        Assert.Equal(MarketTileLayout.DefaultWidth, MarketCardSizePreference.Read(path));
        // 200.4 is saved as 200, and saving 999 reads back as Maximum.
        MarketCardSizePreference.Save(path, 200.4);
        Assert.Equal(200, MarketCardSizePreference.Read(path));
        MarketCardSizePreference.Save(path, 999);
        Assert.Equal(MarketTileLayout.Maximum, MarketCardSizePreference.Read(path));
        // Negative text, exponent notation, 500 and a word each read back as DefaultWidth.
        foreach (string text in new[] { "-150", "1e2", "500", "wide" }) {
            File.WriteAllText(path, text);
            Assert.Equal(MarketTileLayout.DefaultWidth, MarketCardSizePreference.Read(path));
        }
    }
}
}
