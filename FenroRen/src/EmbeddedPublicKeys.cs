/*
 * Holds one PEM-encoded public key as a constant string, with its header, base64 body and footer
 * joined by newlines.
 */
namespace FenroRen
{
    internal static class EmbeddedPublicKeys
    {
        public const string OnlineLicence =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MCowBQYDK2VwAyEANynO5j+cjPPncBWTvEWrfYgIqjKnz8DeqIBbTXQmeU0=\n" +
            "-----END PUBLIC KEY-----";
    }
}
