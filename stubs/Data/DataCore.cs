// Stands in for the maker's package TELTATRO.Data.Core, which no registry serves.
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace TELTATRO.Data.Core
{
    /// <summary>
    /// An entity that is stored under a friendly ID built from its own values.
    /// </summary>
    public abstract class PersistableEntity
    {
        protected Guid _id;

        protected abstract Func<string> FriendlyIDFunc { get; }

        public string FriendlyID => FriendlyIDFunc();
    }
}

namespace TELTATRO.Data.Core.Repositories
{
    public interface IEntityRepository<TEntity, TKey>
    {
        /// <summary>
        /// Inserts the entity, or replaces the one stored under the same friendly ID.
        /// </summary>
        Task<TEntity> UpsertMatchedOnFriendlyID(TEntity entity);
    }
}

namespace TELTATRO.Data.Core.Dictionaries
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value as invariant text, or null when the key is missing or its value is null.
        /// </summary>
        public static string? GetSafeStringValue(this IDictionary<string, object?> dictionary, string key) =>
            dictionary.TryGetValue(key, out var value) && value is not null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        public static Guid? GetSafeGuidValue(this IDictionary<string, object?> dictionary, string key) =>
            Guid.TryParse(dictionary.GetSafeStringValue(key), out var value) ? value : null;

        public static bool? GetSafeBooleanValue(this IDictionary<string, object?> dictionary, string key) =>
            bool.TryParse(dictionary.GetSafeStringValue(key), out var value) ? value : null;

        public static int? GetSafeIntValueNullable(this IDictionary<string, object?> dictionary, string key) =>
            int.TryParse(dictionary.GetSafeStringValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

        /// <summary>
        /// A dictionary is returned as it is; any other object gives its public instance properties
        /// by name.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(this object source) =>
            source as IDictionary<string, object> ??
            source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name, p => p.GetValue(source)!);

        public static JToken? GetSafeValue(this JObject jObject, string propertyName) =>
            jObject.TryGetValue(propertyName, out var token) ? token : null;
    }
}
