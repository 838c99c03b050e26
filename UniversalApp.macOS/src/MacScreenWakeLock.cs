/*
 * Keeps the macOS display from idle-sleeping by holding an IOKit power assertion. Acquire builds
 * two CoreFoundation strings, creates the assertion and stores its id, then frees the strings.
 * Release drops the assertion by that id. The _acquired flag makes repeated Acquire or Release
 * calls do nothing.
 */
using App.Services;
using System;
using System.Runtime.InteropServices;

namespace UniversalApp.macOS;

/// <summary>
/// macOS implementation of <see cref="IScreenWakeLock"/>.
///
/// Uses IOKit's IOPMAssertionCreateWithName with the PreventUserIdleDisplaySleep
/// assertion type to prevent the display from sleeping. The assertion is released
/// through IOPMAssertionRelease (called from Release()).
/// </summary>
public sealed class MacScreenWakeLock : IScreenWakeLock
{
    private const string kIOPMAssertionTypePreventUserIdleDisplaySleep = "PreventUserIdleDisplaySleep";

    /// <summary>
    /// Filled by the out parameter of IOPMAssertionCreateWithName; meaningful only while _acquired
    /// is true.
    /// </summary>
    private uint _assertionId;
    private bool _acquired;

    // ── IOKit native imports ──────────────────────────────────────────────────

    private const int kCFStringEncodingUTF8 = 0x08000100;
    private const uint kIOPMAssertionLevelOn = 255;

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionCreateWithName")]
    private static extern int IOPMAssertionCreateWithName(
        IntPtr assertionType,
        uint assertionLevel,
        IntPtr reasonForActivity,
        out uint assertionID);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOPMAssertionRelease")]
    private static extern int IOPMAssertionRelease(uint assertionID);

    // CFStringCreateWithCString is needed to build the CFString for the assertion type.
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCString")]
    private static extern IntPtr CFStringCreateWithCString(
        IntPtr allocator, string cStr, int encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static extern void CFRelease(IntPtr cf);

    // ── IScreenWakeLock ───────────────────────────────────────────────────────

    public void Acquire()
    {
        // Without this guard a second Acquire would overwrite _assertionId, and the first
        // assertion could then never be released.
        if (_acquired) return;

        // These strings are owned by this method, which is why the finally block frees them.
        IntPtr typeStr = CFStringCreateWithCString(
            IntPtr.Zero, kIOPMAssertionTypePreventUserIdleDisplaySleep, kCFStringEncodingUTF8);
        IntPtr reasonStr = CFStringCreateWithCString(
            IntPtr.Zero, "Kiosk mode active", kCFStringEncodingUTF8);

        try
        {
            int result = IOPMAssertionCreateWithName(
                typeStr, kIOPMAssertionLevelOn, reasonStr, out _assertionId);

            // A zero return means success. On any other result _acquired stays false, so a later
            // Release skips IOPMAssertionRelease.
            _acquired = result == 0;
            if (_acquired)
                Console.WriteLine("[WakeLock-macOS] Acquired — display sleep inhibited");
            else
                Console.WriteLine($"[WakeLock-macOS] Failed to acquire assertion, result={result}");
        }
        finally
        {
            // The checks skip CFRelease when string creation returned a null pointer, because
            // CFRelease must not be given NULL.
            if (typeStr  != IntPtr.Zero) CFRelease(typeStr);
            if (reasonStr != IntPtr.Zero) CFRelease(reasonStr);
        }
    }

    public void Release()
    {
        if (!_acquired) return;
        // The return code is ignored, and the flag is cleared even if the release call fails.
        IOPMAssertionRelease(_assertionId);
        _acquired = false;
        Console.WriteLine("[WakeLock-macOS] Released — normal power management restored");
    }
}
