/*
 * Outcomes of an update check; None is zero, so it is the default.
 */
namespace Barrage.Desktop.Presentation.Updates;

public enum UpdateCheckKind { None, Normal, Mandatory, Failed }
