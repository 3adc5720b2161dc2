namespace SelfUI.Models
{
    /// <summary>
    /// Pairs a language code with its numeric identifier.
    /// </summary>
    public class LanguageModel
    {
        public string LanguageCode { get; set; }

        public int LanguageId { get; set; }
    }
}
