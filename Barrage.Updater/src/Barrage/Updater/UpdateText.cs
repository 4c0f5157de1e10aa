/*
 * Picks one set of update-window strings by language tag and exposes its fields through static
 * properties, so callers read text without knowing which language is active. The set starts from
 * the OS UI culture when the class initialises, and calling Configure replaces it so that later
 * reads see the new set. Resolve maps a tag to a set by prefix and falls back to English. Failure
 * turns an installer exit code into a message.
 */
using System.Globalization;

namespace Barrage.Updater;

/// <summary>
/// Keeps the short, static update window localised, either in an explicitly
/// configured language or in the operating-system UI culture.
/// </summary>
internal static class UpdateText
{
    /// <summary>
    /// Every property reads _current at call time, so text read before Configure follows the OS
    /// culture and text read after follows the configured tag; RightToLeft is true only for the
    /// Arabic set.
    /// </summary>
    public static bool RightToLeft => _current.RightToLeft;
    public static string Title => _current.Title;
    public static string Preparing => _current.Preparing;
    public static string Closing => _current.Closing;
    public static string Installing => _current.Installing;
    public static string Restarting => _current.Restarting;
    public static string Failed => _current.Failed;

    /// <summary>
    /// A null, empty or whitespace tag falls back to the OS UI culture name. Any other tag goes to
    /// Resolve, even an unrecognised one, which ends up as English.
    /// </summary>
    public static void Configure(string? languageTag) =>
        _current = Resolve(string.IsNullOrWhiteSpace(languageTag)
            ? CultureInfo.CurrentUICulture.Name
            : languageTag);

    /// <summary>
    /// Exit codes 7 and 17 get their own fixed messages. Any other code fills the {0} of Failed, so
    /// 5 gives "Update failed (error code 5)…" in the active language; the number is formatted with
    /// the current culture, not the configured tag.
    /// </summary>
    public static string Failure(int exitCode) => exitCode switch
    {
        7 => _current.FailureClosing,
        17 => _current.FailureExecutableMissing,
        _ => string.Format(CultureInfo.CurrentCulture, Failed, exitCode)
    };

    public static string Close => _current.Close;

    private static TextSet Resolve(string languageTag)
    {
        // Underscores become hyphens so that tags like zh_TW match the same prefixes as zh-TW. The
        // null guard covers calls that bypass Configure's check.
        string value = (languageTag ?? string.Empty).Replace('_', '-');
        // These Traditional Chinese checks must come before the bare zh test below, otherwise
        // zh-TW or zh-Hant-HK would fall through to Simplified Chinese. Every comparison here
        // ignores case.
        if (value.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
            return TraditionalChinese;
        // Any other zh tag, such as zh-CN, zh-Hans or plain zh, gets Simplified Chinese.
        if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return SimplifiedChinese;
        if (value.StartsWith("vi", StringComparison.OrdinalIgnoreCase)) return Vietnamese;
        if (value.StartsWith("ar", StringComparison.OrdinalIgnoreCase)) return Arabic;
        if (value.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return Japanese;
        if (value.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) return Korean;
        // Tags that match no prefix, such as fr-FR or de, end here.
        return English;
    }

    /// <summary>
    /// Each set passes its strings positionally in this order. Failed must keep its {0} placeholder
    /// for Failure, while the two specific failure texts carry their codes literally.
    /// </summary>
    private sealed record TextSet(
        string Title,
        string Preparing,
        string Closing,
        string Installing,
        string Restarting,
        string Failed,
        string FailureClosing,
        string FailureExecutableMissing,
        string Close,
        bool RightToLeft);

    private static TextSet SimplifiedChinese { get; } = new(
        "AlvaZo 更新",
        "正在准备更新…",
        "正在关闭 AlvaZo…",
        "正在安装更新，请稍候。完成后将自动重新启动。",
        "更新完成，正在重新启动 AlvaZo…",
        "更新失败（错误代码 {0}），请关闭后重试。",
        "更新未能关闭仍在运行的 AlvaZo。请关闭所有 AlvaZo 窗口后重试（错误代码 7）。",
        "安装程序已结束，但未找到新的 AlvaZo 主程序。安装日志已保存在本机日志目录（错误代码 17）。",
        "关闭",
        RightToLeft: false);

    private static TextSet TraditionalChinese { get; } = new(
        "AlvaZo 更新",
        "正在準備更新…",
        "正在關閉 AlvaZo…",
        "正在安裝更新，請稍候。完成後將自動重新啟動。",
        "更新完成，正在重新啟動 AlvaZo…",
        "更新失敗（錯誤代碼 {0}），請關閉後重試。",
        "更新無法關閉仍在執行的 AlvaZo。請關閉所有 AlvaZo 視窗後重試（錯誤代碼 7）。",
        "安裝程式已結束，但找不到新的 AlvaZo 主程式。安裝日誌已儲存在本機日誌目錄（錯誤代碼 17）。",
        "關閉",
        RightToLeft: false);

    private static TextSet English { get; } = new(
        "AlvaZo Update",
        "Preparing the update…",
        "Closing AlvaZo…",
        "Installing the update. AlvaZo will restart automatically.",
        "Update complete. Restarting AlvaZo…",
        "Update failed (error code {0}). Close this window and try again.",
        "The update could not close every running AlvaZo instance. Close all AlvaZo windows and try again (error code 7).",
        "Setup finished, but the new AlvaZo executable was not found. The installer log was saved locally (error code 17).",
        "Close",
        RightToLeft: false);

    private static TextSet Japanese { get; } = new(
        "AlvaZo の更新",
        "更新を準備中…",
        "AlvaZo を終了中…",
        "更新をインストールしています。完了後に AlvaZo が自動で再起動します。",
        "更新が完了しました。AlvaZo を再起動中…",
        "更新に失敗しました（エラーコード {0}）。このウィンドウを閉じて再試行してください。",
        "実行中の AlvaZo を終了できませんでした。すべての AlvaZo ウィンドウを閉じて再試行してください（エラーコード 7）。",
        "インストールは終了しましたが、新しい AlvaZo の実行ファイルが見つかりません。インストールログはローカルに保存されています（エラーコード 17）。",
        "閉じる",
        RightToLeft: false);

    private static TextSet Korean { get; } = new(
        "AlvaZo 업데이트",
        "업데이트 준비 중…",
        "AlvaZo 종료 중…",
        "업데이트를 설치하고 있습니다. 완료되면 AlvaZo가 자동으로 다시 시작됩니다.",
        "업데이트 완료. AlvaZo를 다시 시작하는 중…",
        "업데이트 실패 (오류 코드 {0}). 이 창을 닫고 다시 시도하세요.",
        "실행 중인 AlvaZo를 모두 종료하지 못했습니다. 모든 AlvaZo 창을 닫고 다시 시도하세요 (오류 코드 7).",
        "설치가 종료되었지만 새 AlvaZo 실행 파일을 찾지 못했습니다. 설치 로그는 로컬에 저장되었습니다 (오류 코드 17).",
        "닫기",
        RightToLeft: false);

    private static TextSet Vietnamese { get; } = new(
        "Cập nhật AlvaZo",
        "Đang chuẩn bị cập nhật…",
        "Đang đóng AlvaZo…",
        "Đang cài đặt bản cập nhật. AlvaZo sẽ tự động khởi động lại.",
        "Cập nhật hoàn tất. Đang khởi động lại AlvaZo…",
        "Cập nhật thất bại (mã lỗi {0}). Hãy đóng cửa sổ này và thử lại.",
        "Không thể đóng mọi phiên bản AlvaZo đang chạy. Hãy đóng tất cả cửa sổ AlvaZo rồi thử lại (mã lỗi 7).",
        "Quá trình cài đặt đã kết thúc nhưng không tìm thấy chương trình AlvaZo mới. Nhật ký cài đặt đã được lưu trên máy (mã lỗi 17).",
        "Đóng",
        RightToLeft: false);

    private static TextSet Arabic { get; } = new(
        "تحديث AlvaZo",
        "جارٍ تحضير التحديث…",
        "جارٍ إغلاق AlvaZo…",
        "جارٍ تثبيت التحديث. ستتم إعادة تشغيل AlvaZo تلقائيًا.",
        "اكتمل التحديث. جارٍ إعادة تشغيل AlvaZo…",
        "فشل التحديث (رمز الخطأ {0}). أغلق هذه النافذة وأعد المحاولة.",
        "تعذر إغلاق جميع نسخ AlvaZo قيد التشغيل. أغلق كل نوافذ AlvaZo ثم أعد المحاولة (رمز الخطأ 7).",
        "انتهى التثبيت، لكن لم يتم العثور على برنامج AlvaZo الجديد. تم حفظ سجل التثبيت محليًا (رمز الخطأ 17).",
        "إغلاق",
        RightToLeft: true);

    /// <summary>
    /// Static initialisers run in textual order, so this must stay below the TextSet properties.
    /// Placed above them, Resolve would return a set whose backing field is still null.
    /// </summary>
    private static TextSet _current = Resolve(CultureInfo.CurrentUICulture.Name);
}
