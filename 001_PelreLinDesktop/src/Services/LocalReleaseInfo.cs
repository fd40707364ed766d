/*
 * Immutable record carrying a release's version, notes and an optional release time.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace PelreLin.Desktop.Services;

/// <summary>
/// ReleasedAt may be null, and two instances with equal fields compare as equal.
/// </summary>
public sealed record LocalReleaseInfo(string Version, string Notes, DateTime? ReleasedAt);
