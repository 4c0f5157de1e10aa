/*
 * Enumerates frame kinds; Invalid is zero, so it is the default value.
 */
namespace Barrage.Desktop.Presentation;

public enum CompanionViewerFrameKind { Invalid, Message, Ended, TokenExpired, Ready }
