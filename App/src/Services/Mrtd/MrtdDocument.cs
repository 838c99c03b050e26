/*
 * Holds the immutable result of a chip read, set once through init. Each identity or image field
 * may be null when its data group was not read or parsed.
 */
namespace App.Services.Mrtd
{
    public sealed class MrtdDocument
    {
        public string? DocumentNumber { get; init; }
        public string? FirstName { get; init; }
        public string? LastName { get; init; }
        public string? Nationality { get; init; }
        public string? DateOfBirth { get; init; }
        public string? Gender { get; init; }
        public string? ExpiryDate { get; init; }
        public string? IssuingCountry { get; init; }
        public string? MrzText { get; init; }
        public string? PersonalNumber { get; init; }
        public byte[]? FaceImageBytes { get; init; }
        public string? FaceImageMimeType { get; init; }
        /// <summary>
        /// Stays "BAC" unless set; MrtdReader sets it to the protocol that opened the session.
        /// </summary>
        public string AccessMethod { get; init; } = "BAC";
        public bool PassiveAuthOk { get; init; }
    }
}
