/*
 * Stores one shared IKioskExitOverlayService that any caller can read or replace.
 */
namespace App.Services
{
    public static class KioskExitOverlayLocator
    {
        public static IKioskExitOverlayService Instance { get; set; }
    }
}
