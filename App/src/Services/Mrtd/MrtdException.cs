/*
 * Error type for chip failures; a BAC failure of this type triggers the PACE fallback.
 */
namespace App.Services.Mrtd
{
    public class MrtdException : Exception
    {
        public MrtdException(string message) : base(message) { }
        public MrtdException(string message, Exception inner) : base(message, inner) { }
    }
}
