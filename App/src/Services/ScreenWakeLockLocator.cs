/*
 * Process-wide holder for an IScreenWakeLock; it is null until assigned and any caller can replace
 * it.
 */
namespace App.Services
{
    public static class ScreenWakeLockLocator
    {
        public static IScreenWakeLock Instance { get; set; }
    }
}
