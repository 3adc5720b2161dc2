/*
 * Holds string constants for biometric photos: six country crop codes and four pack URIs for
 * face-guide images.
 */
namespace SelfUI
{
    /// <summary>
    /// Biyometrik fotoğrafın ülke kesim kodları (CountryModel.DecupeCode) ve yüz kılavuzu görselleri.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The Turkish entry's value is BIO rather than TR, so comparisons should use the constant
        /// and not a literal.
        /// </summary>
        public const string COUNTRY_TR = "BIO";
        public const string COUNTRY_SCH28 = "SCH28";
        public const string COUNTRY_SCH = "SCH";
        public const string COUNTRY_NIST = "NIST";
        public const string COUNTRY_IR = "IR";
        public const string COUNTRY_CA = "CA";

        /// <summary>
        /// siteoforigin URIs resolve against the application's launch folder, so these PNGs must be
        /// deployed beside the executable rather than embedded as resources.
        /// </summary>
        public const string TR_PNG_BIO = "pack://siteoforigin:,,,/Templates/Biometric/tr.png";
        public const string SCH_PNG_BIO = "pack://siteoforigin:,,,/Templates/Biometric/sch.png";
        public const string NIST_PNG_BIO = "pack://siteoforigin:,,,/Templates/Biometric/nist.png";
        public const string DEFAULT_PNG = "pack://siteoforigin:,,,/Templates/Biometric/default.png";
    }
}
