/*
 * Pairs a proxy playback address with the moment it expires.
 */
using System;

namespace Barrage.Desktop.Presentation;

public sealed record LiveProxyPlaybackUrl(Uri PlayUrl, DateTimeOffset ExpiresAt);
