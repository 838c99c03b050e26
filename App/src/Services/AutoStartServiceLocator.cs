/*
 * Holds one process-wide IAutoStartService instance, which is null until something assigns it.
 */
namespace App.Services
{
    public static class AutoStartServiceLocator
    {
        public static IAutoStartService Instance { get; set; }
    }
}
