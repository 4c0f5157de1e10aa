/*
 * Enumerates seven interface languages; SimplifiedChinese is zero, so it is the default.
 */
namespace Barrage.Desktop.Presentation.Localization;

public enum AppLanguage { SimplifiedChinese, TraditionalChinese, English, Vietnamese, Arabic, Japanese, Korean }
