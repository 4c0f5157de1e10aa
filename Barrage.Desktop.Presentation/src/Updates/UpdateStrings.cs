using Barrage.Desktop.Presentation.Localization;

namespace Barrage.Desktop.Presentation.Updates;

/// <summary>
/// The text of the update prompt in each app language. Message takes the new version as {0},
/// DownloadProgress the received and total sizes as {0} and {1}, DownloadProgressUnknown the
/// received size as {0}. Arguments are positional, so every set lists its strings in this order.
/// </summary>
public sealed record UpdateStrings(
    string Title,
    string Message,
    string NoReleaseNotes,
    string UpdateNow,
    string Later,
    string Exit,
    string Cancel,
    string Retry,
    string Downloading,
    string DownloadProgress,
    string DownloadProgressUnknown,
    string Checking,
    string Cancelling,
    string Error,
    string MandatoryError,
    string LaunchError)
{
    /// <summary>
    /// Every AppLanguage has its own set. English also covers any value added to the enum later
    /// until it gets a set of its own.
    /// </summary>
    public static UpdateStrings For(AppLanguage language) => language switch
    {
        AppLanguage.SimplifiedChinese => SimplifiedChinese,
        AppLanguage.TraditionalChinese => TraditionalChinese,
        AppLanguage.Vietnamese => Vietnamese,
        AppLanguage.Arabic => Arabic,
        AppLanguage.Japanese => Japanese,
        AppLanguage.Korean => Korean,
        _ => English
    };

    /// <summary>
    /// Arguments follow the parameter order: title, message, no-notes text, the five buttons,
    /// download lines, then status and error lines. A string in the wrong slot shows up in the
    /// wrong place without any error.
    /// </summary>
    private static UpdateStrings SimplifiedChinese { get; } = new(
        "软件更新",
        "新版本 {0} 已发布。",
        "此版本没有更新说明。",
        "立即更新",
        "稍后",
        "退出",
        "取消",
        "重试",
        "正在下载更新…",
        "已下载 {0} / {1}",
        "已下载 {0}",
        "正在校验更新…",
        "正在取消…",
        "更新下载失败，请稍后重试。",
        "此版本为必需更新，下载失败。请重试或退出。",
        "无法启动更新程序，请重试。");

    private static UpdateStrings TraditionalChinese { get; } = new(
        "軟體更新",
        "新版本 {0} 已發布。",
        "此版本沒有更新說明。",
        "立即更新",
        "稍後",
        "結束",
        "取消",
        "重試",
        "正在下載更新…",
        "已下載 {0} / {1}",
        "已下載 {0}",
        "正在驗證更新…",
        "正在取消…",
        "更新下載失敗，請稍後重試。",
        "此版本為必要更新，下載失敗。請重試或結束。",
        "無法啟動更新程式，請重試。");

    /// <summary>
    /// DownloadProgress must keep both {0} and {1}. Dropping {1} hides the total, and a {2} makes
    /// string.Format throw.
    /// </summary>
    private static UpdateStrings English { get; } = new(
        "Software update",
        "Version {0} is available.",
        "This release has no release notes.",
        "Update now",
        "Later",
        "Exit",
        "Cancel",
        "Retry",
        "Downloading the update…",
        "Downloaded {0} of {1}",
        "Downloaded {0}",
        "Verifying the update…",
        "Cancelling…",
        "The update could not be downloaded. Try again later.",
        "This update is required and could not be downloaded. Retry or exit.",
        "The updater could not be started. Try again.");

    private static UpdateStrings Vietnamese { get; } = new(
        "Cập nhật phần mềm",
        "Đã có phiên bản {0}.",
        "Phiên bản này không có ghi chú phát hành.",
        "Cập nhật ngay",
        "Để sau",
        "Thoát",
        "Hủy",
        "Thử lại",
        "Đang tải bản cập nhật…",
        "Đã tải {0} / {1}",
        "Đã tải {0}",
        "Đang kiểm tra bản cập nhật…",
        "Đang hủy…",
        "Không thể tải bản cập nhật. Hãy thử lại sau.",
        "Bản cập nhật này là bắt buộc nhưng không tải được. Hãy thử lại hoặc thoát.",
        "Không thể khởi động trình cập nhật. Hãy thử lại.");

    /// <summary>
    /// Within the right-to-left text, {0} is still the received size and {1} the total; only their
    /// visual position changes.
    /// </summary>
    private static UpdateStrings Arabic { get; } = new(
        "تحديث البرنامج",
        "الإصدار {0} متاح.",
        "لا توجد ملاحظات لهذا الإصدار.",
        "التحديث الآن",
        "لاحقًا",
        "خروج",
        "إلغاء",
        "إعادة المحاولة",
        "جارٍ تنزيل التحديث…",
        "تم تنزيل {0} من {1}",
        "تم تنزيل {0}",
        "جارٍ التحقق من التحديث…",
        "جارٍ الإلغاء…",
        "تعذر تنزيل التحديث. أعد المحاولة لاحقًا.",
        "هذا التحديث إلزامي وتعذر تنزيله. أعد المحاولة أو اخرج.",
        "تعذر تشغيل برنامج التحديث. أعد المحاولة.");

    /// <summary>
    /// The placeholders come before the verb here. Word order may vary by language, but each index
    /// keeps its meaning.
    /// </summary>
    private static UpdateStrings Japanese { get; } = new(
        "ソフトウェアの更新",
        "バージョン {0} が利用可能です。",
        "このリリースにはリリースノートがありません。",
        "今すぐ更新",
        "後で",
        "終了",
        "キャンセル",
        "再試行",
        "更新をダウンロード中…",
        "{0} / {1} をダウンロード済み",
        "{0} をダウンロード済み",
        "更新を検証中…",
        "キャンセル中…",
        "更新をダウンロードできませんでした。後でもう一度お試しください。",
        "この更新は必須ですが、ダウンロードできませんでした。再試行するか終了してください。",
        "アップデーターを起動できませんでした。もう一度お試しください。");

    /// <summary>
    /// {0} and {1} keep the same meaning as in the English set; the Korean particle form after {0}
    /// covers either final sound.
    /// </summary>
    private static UpdateStrings Korean { get; } = new(
        "소프트웨어 업데이트",
        "버전 {0}을(를) 사용할 수 있습니다.",
        "이 릴리스에는 릴리스 노트가 없습니다.",
        "지금 업데이트",
        "나중에",
        "종료",
        "취소",
        "다시 시도",
        "업데이트 다운로드 중…",
        "{0} / {1} 다운로드됨",
        "{0} 다운로드됨",
        "업데이트 확인 중…",
        "취소 중…",
        "업데이트를 다운로드하지 못했습니다. 나중에 다시 시도하세요.",
        "필수 업데이트를 다운로드하지 못했습니다. 다시 시도하거나 종료하세요.",
        "업데이터를 시작하지 못했습니다. 다시 시도하세요.");
}
