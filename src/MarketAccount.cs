/*
 * Holds the data for account inbox letters and pages, checks a new password locally, and turns
 * market account error codes into user messages in Russian or English. PasswordIssue returns one
 * of three error codes or null, and Describe's switch handles each of those codes, so a caller can
 * pass its result straight to Describe. Describe matches the code first. Only when no case matches
 * does it use the HTTP status, and then the profile step, to pick a general message.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DesktopFir {
    /// <summary>
    /// A plain holder with assignable fields; nothing here checks or fills them, and Created and
    /// ReadAt are raw long values.
    /// </summary>
    internal sealed class AccountLetter {
        internal string Id;
        internal string Subject;
        internal string Text;
        internal long Created;
        internal long ReadAt;
    }
    /// <summary>
    /// Items is readonly and created with the page, so callers add letters to the same list rather
    /// than swapping it for another.
    /// </summary>
    internal sealed class AccountInboxPage { internal int Unread; internal readonly List<AccountLetter> Items = new List<AccountLetter>(); internal string Next = ""; }

    internal static class MarketAccountError {
        /// <summary>
        /// Returns the first problem found, in a fixed order: length, then byte size, then
        /// mismatch. For example, "abcdefghijkl" with a differing repeat gives "password_mismatch",
        /// while an 11-character password gives "invalid_password" even if the repeat differs.
        /// </summary>
        internal static string PasswordIssue(string first, string repeat) {
            // Null and empty input fail here too. The length is counted in UTF-16 chars, not
            // bytes.
            if (string.IsNullOrEmpty(first) || first.Length < 12) return "invalid_password";
            // The byte limit is separate from the char count: 400 Cyrillic letters take 800 UTF-8
            // bytes and pass, but 600 take 1200 bytes and return "password_too_long".
            if (Encoding.UTF8.GetByteCount(first) > 1024) return "password_too_long";
            // An ordinal comparison, so case and culture are not ignored: "Secret" and "secret" do
            // not match.
            if (!String.Equals(first, repeat, StringComparison.Ordinal)) return "password_mismatch";
            return null;
        }
        /// <summary>
        /// The status and step affect the result only when the code matches none of the cases
        /// below. A null code also matches no case and falls through to them.
        /// </summary>
        internal static string Describe(string code, MarketProfileStep step, int status) {
            switch (code) {
                case "invalid_email": return L("Введите корректный адрес электронной почты.", "Enter a valid email address.");
                case "invalid_code_format": return L("Введите все шесть цифр из письма.", "Enter the six digits from the email.");
                // These three codes share one message.
                case "invalid_code":
                case "expired_code":
                case "code_expired": return L("Код неверен или истёк. Проверьте последнее письмо или запросите новый код.", "The code is incorrect or has expired. Check the latest email or request a new code.");
                case "invalid_ticket": return L("Подтверждение почты истекло. Начните регистрацию заново и запросите новый код.", "Your email verification has expired. Start registration again to request a new code.");
                case "nickname_taken": return L("Этот ник уже занят. Выберите другой.", "This nickname is already taken. Choose another.");
                case "nickname_change_used": return L("Вы уже использовали единственную смену ника. Повторная смена невозможна.", "You have already used your one nickname change. You cannot change it again.");
                case "market_registration_blocked": return L("Создание новых аккаунтов рынка для этой лицензии ограничено администрацией. Обратитесь в поддержку. Лицензия приложения продолжает действовать.", "The team has restricted new market accounts for this license. Contact support. Your app license remains valid.");
                case "registration_activation_required": return L("Для создания профиля нужна активированная полная версия приложения. Эта рабочая сборка запускается без активации и не подтверждает лицензию. Создайте профиль в установленной полной версии, затем войдите в него здесь.", "Creating a profile requires an activated full version. This review build runs without activation and cannot prove a license. Create your profile in the installed full version, then sign in here.");
                case "registration_lease_required": return L("Сначала подтвердите активацию приложения: подключитесь к интернету и проверьте лицензию в настройках. После этого можно создавать профиль рынка.", "First verify your app activation: connect to the internet and check the license in Settings. Then you can create a market profile.");
                case "market_not_configured": return L("Онлайн-рынок не подключён в этой сборке.", "The online market is not configured in this build.");
                case "update_required": return L("Для регистрации нужно подтверждение активированной лицензии. Откройте активированную полную версию приложения; одной смены номера версии недостаточно.", "Registration requires proof of an activated license. Open the activated full app; changing the version number alone will not help.");
                case "invalid_market_rules": return L("Обновите приложение и ознакомьтесь с актуальной редакцией Правил рынка.", "Update the app and review the current Market rules.");
                case "license_proof_invalid":
                case "license_proof_expired": return L("Не удалось подтвердить установленную лицензию. Проверьте активацию и повторите попытку.", "Could not verify the installed license. Check activation and try again.");
                case "license_proof_unavailable": return L("Проверка лицензии временно недоступна. Повторите попытку позже.", "License verification is temporarily unavailable. Try again later.");
                case "license_link_limit": return L("Достигнут лимит связанных с этой лицензией аккаунтов рынка. Обратитесь в поддержку.", "This license has reached the market account link limit. Contact support.");
                case "invalid_nickname": return L("Ник должен содержать от 3 до 24 символов. Можно использовать русские и английские буквы, цифры, пробелы между словами, дефис и подчёркивание.", "Use 3–24 characters. Russian and English letters, numbers, spaces between words, hyphens and underscores are allowed.");
                case "password_mismatch": return L("Пароли не совпадают. Введите один и тот же пароль в оба поля.", "The passwords do not match. Enter the same password in both fields.");
                case "invalid_password":
                case "weak_password": return L("Пароль должен содержать не менее 12 символов.", "Use a password of at least 12 characters.");
                case "password_too_long": return L("Пароль слишком длинный. Сократите его до 1024 байт.", "The password is too long. Use at most 1024 bytes.");
                case "invalid_login": return L("Почта или пароль не подходят.", "Incorrect email or password.");
                case "sign_in": return L("Войдите в профиль ещё раз.", "Please sign in again.");
                case "not_configured": return L("Рынок не подключён в этой сборке.", "The market is not connected in this build.");
                case "closed_capacity":
                case "busy": return L("Сервис временно занят. Попробуйте позже.", "The service is temporarily busy. Try again later.");
                case "rate_limit": return L("Слишком много попыток. Подождите перед следующей.", "Too many attempts. Please wait before trying again.");
                case "transport": return L("Не удалось связаться с рынком. Проверьте подключение к интернету.", "Could not reach the market. Check your internet connection.");
            }
            // Re-enters with the "rate_limit" code, which the switch always matches, so this never
            // recurses more than once. Passing status 0 would also stop any further status check.
            if (status == 429) return Describe("rate_limit", step, 0);
            // Covers any server error status. For example, an unknown code with status 503 gives
            // this message.
            if (status >= 500) return L("Сервис рынка временно недоступен. Попробуйте позже.", "The market service is temporarily unavailable. Try again later.");
            // Reached for status 0 and for 4xx statuses other than 429. Only the Blacklist step
            // gets its own wording here, and every other step shares the general one.
            return step == MarketProfileStep.Blacklist ? L("Не удалось обновить список скрытых авторов.", "Could not update your hidden authors.") : L("Сервис не принял запрос. Попробуйте ещё раз.", "The service could not accept the request. Try again.");
        }
        /// <summary>
        /// Reads AppLanguage.IsEnglish on each call, so each message follows the language setting
        /// in force at the time of the call.
        /// </summary>
        private static string L(string ru, string en) { return AppLanguage.IsEnglish ? en : ru; }
    }
}
