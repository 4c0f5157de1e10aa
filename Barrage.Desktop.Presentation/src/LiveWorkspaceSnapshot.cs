/*
 * Immutable record holding the live workspace state at one moment, combining capture health,
 * pipeline metrics and decode progress with session and error details.
 */
using Barrage.Capture;
using Barrage.Collector;
using Barrage.Contracts;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// As a record, two snapshots are equal when all eleven members are equal.
/// </summary>
public sealed record LiveWorkspaceSnapshot(
    string? AccountName,
    Uri? RoomUri,
    string? SessionId,
    CaptureMode SelectedMode,
    bool IsBusy,
    string? LastError,
    CaptureCoordinatorHealth Health,
    PipelineMetricsSnapshot PipelineMetrics,
    string? LastDecodeError,
    long DecodedFrameCount,
    string? DecodeLoopError);
