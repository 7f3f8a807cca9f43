/*
 * Declares where a recovered item was found, a directory entry or a content signature, and how
 * intact it is judged, plus fixed product identity strings: name, version, publisher, tagline,
 * registry key path and web addresses.
 */
namespace RatownikDanych.Core
{
    public enum ItemSource { Directory, Signature }
    /// <summary>
    /// Ntfs.Analyze sets Fragmented, Partial and Overwritten; Complete is the enum's zero value.
    /// </summary>
    public enum ItemStatus { Complete, Fragmented, Partial, Overwritten }

    public static class Product
    {
        public const string Name = "Lifeboat";
        public const string Version = "1.3.0";
        public const string Publisher = "Solbetro";
        public const string Tagline = "Recover deleted photos, videos and documents from memory cards, USB drives and disks.";
        public const string RegKey = @"Software\Solbetro\Lifeboat";
        public const string Homepage = "https://solbetro.com/lifeboat/";
        public const string BuyUrl = "https://solbetro.com/lifeboat/#pricing";
        public const string HelpUrl = "https://solbetro.com/lifeboat/install/";
        public const string PortalUrl = "https://polar.sh/solbetro/portal";
        public const string SupportUrl = "https://solbetro.com/support/";
    }
}
