/*
 * Holds one activation check result as plain properties, with its text fields starting as empty
 * strings and its two flags as false.
 */
using System.Text.Json;

namespace FenroRen
{
    public sealed class ActivationVerificationTarget {
        public string TargetId { get; set; } = "";
        public string BookId { get; set; } = "";
        public string Title { get; set; } = "";
        public bool HasLicence { get; set; }
        public bool Active { get; set; }
        public string Reason { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
    }
}
