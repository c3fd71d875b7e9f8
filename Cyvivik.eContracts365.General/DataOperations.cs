namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Names of the changes to related data: the column LookupValuesManager.UpdateBusinessArea changes
    /// (DocumentTemplate, DocumentType), the action of UpdateContractAreaByDocumentTemplate (Update) and
    /// the RelationalData of a message on the "relationaldata" queue (Template, TemplateRenamed).
    /// DataOperations.DocumentTemplate.ToString() is "DocumentTemplate".
    /// </summary>
    public enum DataOperations
    {
        DocumentTemplate,
        DocumentType,
        Update,
        Template,
        TemplateRenamed
    }
}
