/*
 * Exercises the small persisted settings and their rules: language and theme choices kept in
 * one-word text files, the per-user autostart run value in the registry, and password checks and
 * error texts for the market account. Language and theme tests save a choice, read it back and
 * check how an unknown or missing value falls back to following the system. AppLanguage holds
 * process-wide state, so tests that change it reset it to the missing-file "system" choice with a
 * Russian system language, and later tests in the collection rely on that.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DesktopFir.Tests {
// AppLanguage is process-wide: tests that switch it or read texts through it share this collection.
[CollectionDefinition("AppLanguage")] public class AppLanguageCollection { }

[Collection("AppLanguage")]
public class AppLanguageTests : IDisposable {
    readonly string dir = Path.Combine(Path.GetTempPath(), "fir-lang-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Initializing from a file that does not exist returns AppLanguage to "system" with Russian as
    /// the system language, undoing the switch to English before the folder is removed.
    /// </summary>
    public void Dispose() { AppLanguage.Initialize(Path.Combine(dir, "none.txt"), "ru"); if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void SavedPreferenceChoosesTheLanguageOfTexts() {
        // The intermediate folder does not exist yet, so the first save has to create it.
        string path = Path.Combine(dir, "Rendano", "language.txt");
        // The second save must overwrite the first, and the single-file check at the end shows no
        // temporary file is left beside it.
        AppLanguage.SavePreference(path, "en"); AppLanguage.SavePreference(path, "en");
        Assert.Equal("en", File.ReadAllText(path));
        AppLanguage.Initialize(path, "ru");
        // With English chosen, T translates a known Russian text and returns unknown text
        // unchanged.
        Assert.True(AppLanguage.IsEnglish); Assert.Equal("Download", AppLanguage.T("Скачать")); Assert.Equal("Нет такого", AppLanguage.T("Нет такого"));
        AppLanguage.Initialize(Path.Combine(dir, "none.txt"), "ru");
        // A missing file yields "system", and with a Russian system language T returns the Russian
        // source text.
        Assert.Equal("system", AppLanguage.Preference); Assert.Equal("Скачать", AppLanguage.T("Скачать"));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    /// <summary>
    /// Rows show LoadPreference trims whitespace such as "\r\n" but matches case exactly: "EN", an
    /// unknown code and empty text all fall back to "system".
    /// </summary>
    [Theory]
    [InlineData("en\r\n", "en")] [InlineData("ru", "ru")] [InlineData("EN", "system")] [InlineData("de", "system")] [InlineData("", "system")]
    public void LoadPreferenceTrimsAndNormalizes(string text, string expected) {
        Directory.CreateDirectory(dir); string path = Path.Combine(dir, "language.txt"); File.WriteAllText(path, text);
        Assert.Equal(expected, AppLanguage.LoadPreference(path));
    }

    /// <summary>
    /// An explicit "en" or "ru" wins; otherwise English is chosen unless the system language is
    /// Russian, compared without case, and a null system language gives English. "EN" is not an
    /// accepted choice, so it acts as "system".
    /// </summary>
    [Theory]
    [InlineData("en", "ru", true)] [InlineData("ru", "en", false)] [InlineData("system", "RU", false)] [InlineData("system", "de", true)] [InlineData("EN", null, true)]
    public void SystemChoiceFollowsOnlyRussian(string selected, string system, bool english) { Assert.Equal(english, AppLanguage.IsEnglishFor(selected, system)); }
}

public class AppThemeTests {
    [Fact]
    public void SavedPreferenceRoundTripsAndUnknownFollowsSystem() {
        string dir = Path.Combine(Path.GetTempPath(), "fir-theme-" + Guid.NewGuid().ToString("N")), path = Path.Combine(dir, "theme.txt");
        try {
            // Before anything is saved, the missing file reads as "system".
            Assert.Equal("system", AppTheme.LoadPreference(path));
            AppTheme.SavePreference(path, "dark"); Assert.Equal("dark", AppTheme.LoadPreference(path));
            // Saving is case-sensitive too: "Light" is not accepted and is written as "system".
            AppTheme.SavePreference(path, "Light"); Assert.Equal("system", File.ReadAllText(path));
            // Loading trims the trailing newline a hand-edited file may have.
            File.WriteAllText(path, "light\n"); Assert.Equal("light", AppTheme.LoadPreference(path));
            Assert.Single(Directory.GetFiles(dir));
        } finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData("dark", false, true)] [InlineData("light", true, false)] [InlineData("system", true, true)] [InlineData("system", false, false)]
    public void ExplicitChoiceOverridesSystem(string selected, bool systemDark, bool dark) { Assert.Equal(dark, AppTheme.IsDarkFor(selected, systemDark)); }
}

// Runs on a key of its own under HKCU (Mono keeps it in ~/.mono/registry), removed afterwards.
public class AutostartTests : IDisposable {
    /// <summary>
    /// A unique subkey per instance keeps runs apart and away from the real autostart key; Dispose
    /// deletes it without throwing if it is already gone.
    /// </summary>
    readonly string keyPath = @"Software\DesktopFir.Tests." + Guid.NewGuid().ToString("N");
    readonly RegistryKey key;
    const string Exe = @"C:\Program Files\Rendano\Rendano.exe";
    public AutostartTests() { key = Registry.CurrentUser.CreateSubKey(keyPath); }
    public void Dispose() { key.Dispose(); Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }

    [Fact]
    public void EnableWritesQuotedCommandAndDisableRemovesIt() {
        AutostartSettings.SetEnabled(key, Exe, true);
        // The executable path is stored wrapped in double quotes so a path with spaces stays one
        // command.
        Assert.Equal("\"" + Exe + "\"", key.GetValue("Rendano"));
        // IsEnabled compares the stored path without regard to case, so the upper-cased path still
        // counts as this program's entry.
        Assert.True(AutostartSettings.IsEnabled(key, Exe.ToUpperInvariant()));
        AutostartSettings.SetEnabled(key, Exe, false);
        Assert.Null(key.GetValue("Rendano")); Assert.False(AutostartSettings.IsEnabled(key, Exe));
    }

    [Fact]
    public void ForeignEntryIsNeitherOverwrittenNorDeleted() {
        key.SetValue("Rendano", "\"D:\\Other\\Rendano.exe\"");
        // Enabling refuses to replace an entry naming another executable, and disabling leaves
        // that entry in place; only an entry for this path is changed.
        Assert.Throws<InvalidOperationException>(() => AutostartSettings.SetEnabled(key, Exe, true));
        AutostartSettings.SetEnabled(key, Exe, false);
        Assert.Equal("\"D:\\Other\\Rendano.exe\"", key.GetValue("Rendano")); Assert.False(AutostartSettings.IsEnabled(key, Exe));
        // With no run key, enabling throws instead of silently doing nothing.
        Assert.Throws<InvalidOperationException>(() => AutostartSettings.SetEnabled(null, Exe, true));
    }

    [Fact]
    public void PortableChoiceMarkerIsWrittenWithTheChangeAndPortableDefaultIsOff() {
        string marker = Path.Combine(Path.GetTempPath(), "fir-auto-" + Guid.NewGuid().ToString("N"), "portable-autostart.initialized");
        try {
            // Passing a marker path writes the marker together with the change, creating its
            // folder.
            AutostartSettings.SetEnabled(key, Exe, true, marker);
            Assert.True(File.Exists(marker));
            AutostartSettings.SetEnabled(key, Exe, false);
            // With its last argument false and no marker yet, the portable default writes no run
            // value and no marker.
            AutostartSettings.InitializePortableDefault(key, Exe, marker + ".2", false);
            Assert.Null(key.GetValue("Rendano")); Assert.False(File.Exists(marker + ".2"));
        } finally { Directory.Delete(Path.GetDirectoryName(marker), true); }
    }
}

[Collection("AppLanguage")]
public class MarketAccountErrorTests {
    /// <summary>
    /// Rows show the order of checks: a missing password or one of 11 characters is invalid, then a
    /// differing or missing repeat is a mismatch, and twelve matching characters pass.
    /// </summary>
    [Theory]
    [InlineData(null, null, "invalid_password")] [InlineData("12345678901", "12345678901", "invalid_password")]
    [InlineData("123456789012", "123456789013", "password_mismatch")] [InlineData("123456789012", null, "password_mismatch")]
    [InlineData("123456789012", "123456789012", null)]
    public void PasswordIssueReportsFirstProblem(string first, string repeat, string issue) { Assert.Equal(issue, MarketAccountError.PasswordIssue(first, repeat)); }

    [Fact]
    public void PasswordLimitCountsUtf8Bytes() {
        // 'ж' takes two bytes in UTF-8, so 513 of them are 1026 bytes and are too long while 512
        // are 1024 bytes and pass; counting characters would accept both.
        string cyrillic = new string('ж', 513);
        Assert.Equal("password_too_long", MarketAccountError.PasswordIssue(cyrillic, cyrillic));
        Assert.Null(MarketAccountError.PasswordIssue(cyrillic.Substring(1), cyrillic.Substring(1)));
    }

    [Fact]
    public void DescribeMapsCodesThenStatusThenStep() {
        // A recognised error code decides the text before the status or step is looked at.
        Assert.Equal("Почта или пароль не подходят.", MarketAccountError.Describe("invalid_login", MarketProfileStep.Login, 401));
        Assert.Equal(MarketAccountError.Describe("invalid_code", MarketProfileStep.Code, 400), MarketAccountError.Describe("code_expired", MarketProfileStep.Code, 400));
        // rate_limit and a 429 status give the same text, so the status is used when the code is
        // not recognised.
        Assert.Equal(MarketAccountError.Describe("rate_limit", MarketProfileStep.Email, 0), MarketAccountError.Describe("other", MarketProfileStep.Email, 429));
        // With no code, 503 gives the service-unavailable text, while 400 falls through to the
        // Blacklist step's own message.
        Assert.Equal("Сервис рынка временно недоступен. Попробуйте позже.", MarketAccountError.Describe(null, MarketProfileStep.Blacklist, 503));
        Assert.Equal("Не удалось обновить список скрытых авторов.", MarketAccountError.Describe(null, MarketProfileStep.Blacklist, 400));
        // An unknown code on the Profile step with status 400 ends at the generic refusal text.
        Assert.Equal("Сервис не принял запрос. Попробуйте ещё раз.", MarketAccountError.Describe("other", MarketProfileStep.Profile, 400));
    }
}
}
