/*
 * An immutable command message: a kind plus optional model, camera, pose, face, body, arm,
 * motion-mapping and background values. Every member except Kind defaults to null, so a caller
 * supplies only the values it needs. Because it is a record, commands compare by value, and the
 * with expression copies a command with a few members changed.
 */
using System;

#nullable disable
namespace Barrage.Desktop.Presentation
{
    /// <summary>
    /// Kind is the only required argument. The record does no range checks or clamping on the
    /// numeric values. For example, new VirtualLiveDisplayCommand(kind, MouthOpen: 0.5) sets one
    /// value and leaves the other 29 doubles, the strings and UseBackground null. A reader of a
    /// command can therefore tell an unset value (null) from an explicit zero.
    /// </summary>
    public sealed record VirtualLiveDisplayCommand(
        VirtualLiveDisplayCommandKind Kind,
        String ModelPath = null,
        String CameraId = null,
        Nullable<Double> AngleX = default(Nullable<Double>),
        Nullable<Double> AngleY = default(Nullable<Double>),
        Nullable<Double> AngleZ = default(Nullable<Double>),
        Nullable<Double> EyeOpen = default(Nullable<Double>),
        Nullable<Double> EyeLeftOpen = default(Nullable<Double>),
        Nullable<Double> EyeRightOpen = default(Nullable<Double>),
        Nullable<Double> EyeBallX = default(Nullable<Double>),
        Nullable<Double> EyeBallY = default(Nullable<Double>),
        Nullable<Double> EyeSmileLeft = default(Nullable<Double>),
        Nullable<Double> EyeSmileRight = default(Nullable<Double>),
        Nullable<Double> BrowLeftY = default(Nullable<Double>),
        Nullable<Double> BrowRightY = default(Nullable<Double>),
        Nullable<Double> MouthOpen = default(Nullable<Double>),
        Nullable<Double> MouthForm = default(Nullable<Double>),
        Nullable<Double> MouthFunnel = default(Nullable<Double>),
        Nullable<Double> MouthPress = default(Nullable<Double>),
        Nullable<Double> MouthX = default(Nullable<Double>),
        Nullable<Double> MouthShrug = default(Nullable<Double>),
        Nullable<Double> MouthPuckerWiden = default(Nullable<Double>),
        Nullable<Double> CheekPuff = default(Nullable<Double>),
        Nullable<Double> TongueOut = default(Nullable<Double>),
        Nullable<Double> BodyAngleX = default(Nullable<Double>),
        Nullable<Double> BodyAngleY = default(Nullable<Double>),
        Nullable<Double> BodyAngleZ = default(Nullable<Double>),
        Nullable<Double> ArmLeftUpper = default(Nullable<Double>),
        Nullable<Double> ArmLeftLower = default(Nullable<Double>),
        Nullable<Double> ArmLeftWrist = default(Nullable<Double>),
        Nullable<Double> ArmRightUpper = default(Nullable<Double>),
        Nullable<Double> ArmRightLower = default(Nullable<Double>),
        Nullable<Double> ArmRightWrist = default(Nullable<Double>),
        String MotionMappingJson = null,
        Nullable<Boolean> UseBackground = default(Nullable<Boolean>),
        String BackgroundPath = null,
        String CameraName = null);
}
