using System.Text.Json;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Positional record, so instances compare by value and changes are made with "with" expressions
/// that copy every field. Defaults keep eyes fully open at 1.0 and every other pose value at 0.0,
/// so a state built from only visibility, model and camera shows a neutral face.
/// </summary>
public sealed record VirtualLiveDisplayState(
    bool IsVisible,
    string ModelPath,
    string CameraId,
    double AngleX = 0.0,
    double AngleY = 0.0,
    double AngleZ = 0.0,
    double EyeOpen = 1.0,
    double EyeLeftOpen = 1.0,
    double EyeRightOpen = 1.0,
    double EyeBallX = 0.0,
    double EyeBallY = 0.0,
    double EyeSmileLeft = 0.0,
    double EyeSmileRight = 0.0,
    double BrowLeftY = 0.0,
    double BrowRightY = 0.0,
    double MouthOpen = 0.0,
    double MouthForm = 0.0,
    double MouthFunnel = 0.0,
    double MouthPress = 0.0,
    double MouthX = 0.0,
    double MouthShrug = 0.0,
    double MouthPuckerWiden = 0.0,
    double CheekPuff = 0.0,
    double TongueOut = 0.0,
    double BodyAngleX = 0.0,
    double BodyAngleY = 0.0,
    double BodyAngleZ = 0.0,
    double ArmLeftUpper = 0.0,
    double ArmLeftLower = 0.0,
    double ArmLeftWrist = 0.0,
    double ArmRightUpper = 0.0,
    double ArmRightLower = 0.0,
    double ArmRightWrist = 0.0,
    string? MotionMappingJson = null,
    bool UseBackground = false,
    string? BackgroundPath = null,
    long Revision = 0,
    string? CameraName = null,
    VirtualLiveDisplayCommandKind LastCommandKind = VirtualLiveDisplayCommandKind.Update);
