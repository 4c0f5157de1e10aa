/*
 * Fixed settings for the companion live service: base address and request timeout.
 */
using System;

namespace Barrage.Desktop.Presentation;

public static class CompanionLiveOptions
{
    public const string BaseUrl = "https://live.companion.example";
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
}
