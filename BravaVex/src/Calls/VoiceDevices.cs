/*
 * Picks the voice device for the running system, the Windows sound devices or the Mac helper, and
 * refuses any other platform.
 */
using System;
using System.Runtime.Versioning;
using BravaVex.Core.Voice;

namespace BravaVex.Calls;

internal static class VoiceDevices
{
    public static IVoiceDevice Create()
    {
        if (OperatingSystem.IsWindows())
            return new WindowsVoiceDevice();
        if (OperatingSystem.IsMacOS())
            return new MacVoiceDevice();
        throw new PlatformNotSupportedException("Calls work in Rhino for Windows and for Mac.");
    }

    /// <summary>
    /// True only on Windows; on the Mac and elsewhere it is false.
    /// </summary>
    public static bool EchoesWithoutHeadphones => OperatingSystem.IsWindows();
}
