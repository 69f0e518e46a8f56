/*
 * Data-list access per data store: fetch rows whose field equals a string value, or upsert one row
 * by friendly ID.
 */
namespace TELTATRO.ETL.Core;

public interface IB3CRUDService
{
    Task<IEnumerable<IDictionary<string, object?>>> GetByFieldValue(string dataListName, string fieldName,
        string value, string dataStoreName);
    
    Task<bool> Upsert(string dataListName, string friendlyIDValue, string dataStoreName,
        object row);
}
