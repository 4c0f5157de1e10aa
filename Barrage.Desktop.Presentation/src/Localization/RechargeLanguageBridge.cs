/*
 * Passes the interface language to a recharge checkout page, either in the URL fragment or as a
 * JSON "languageChanged" message; both resolve the tag through AppLanguages first.
 */
using System.Text.Json; using System.Linq;
namespace Barrage.Desktop.Presentation.Localization;
public static class RechargeLanguageBridge {
    /// <summary>
    /// Drops every existing lang pair and keeps the other parts in order, so #a=1&amp;lang=en
    /// becomes a=1 plus one fresh lang pair.
    /// </summary>
    public static Uri WithLanguage(Uri checkoutUri, string languageTag) { var fragment = checkoutUri.Fragment.TrimStart('#').Split('&', StringSplitOptions.RemoveEmptyEntries).Where(part => !string.Equals(Uri.UnescapeDataString(part.Split('=')[0]), "lang", StringComparison.Ordinal)); var language = AppLanguages.Resolve(languageTag).Tag; return new UriBuilder(checkoutUri) { Fragment = string.Join("&", fragment.Append("lang=" + Uri.EscapeDataString(language))) }.Uri; }
    public static string LanguageMessage(string languageTag) => JsonSerializer.Serialize(new { type = "languageChanged", language = AppLanguages.Resolve(languageTag).Tag });
}
