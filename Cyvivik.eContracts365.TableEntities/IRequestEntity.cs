namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A row of the "Requests" table with all of its columns, the request type's custom fields
    /// included, where RequestEntity holds only the declared ones.
    /// </summary>
    public class IRequestEntity : DictionaryTableEntity
    {
        public IRequestEntity()
        {
        }
    }
}
