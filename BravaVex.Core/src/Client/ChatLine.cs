/*
 * Holds one immutable chat message: sender id, name, color, text and time.
 */
using System;

namespace BravaVex.Core.Client;

/// <summary>
/// Record equality compares all six values, so identical messages are equal.
/// </summary>
public sealed record ChatLine(DateTime Time, Guid ClientId, string Name, int Color, string Text, bool Mine);
