/*
 * Process-wide IKioskPlatformService slot; it starts null, and assigning it replaces the previous
 * instance.
 */
namespace App.Services
{
    public static class KioskPlatformServiceLocator
    {
        public static IKioskPlatformService Instance { get; set; }
    }
}
