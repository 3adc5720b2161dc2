namespace SelfUI.Models
{
    /// <summary>
    /// Entry in MenuModel.Documents: an identifier paired with its Document string.
    /// </summary>
    public class DocumentModel
    {
        public int DocumentId { get; set; }

        public string Document { get; set; }
    }
}
