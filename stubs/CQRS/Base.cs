// Stands in for the maker's package TELTATRO.CQRS.Core, which no registry serves.
namespace TELTATRO.CQRS.Core.Base;

/// <summary>
/// Something that happened to an aggregate, identified by its own ID and its aggregate's ID.
/// </summary>
public abstract class DomainEvent
{
    public Guid ID { get; set; }
    public Guid AggregateID { get; set; }
    public DateTime Created { get; set; }
}

/// <summary>
/// An entity identified by ID.
/// </summary>
public abstract class EntityBase
{
    public Guid ID { get; private set; }

    /// <summary>
    /// An empty ID is replaced by a new one only when generateIDWhenEmpty is set.
    /// </summary>
    protected EntityBase(Guid id, bool generateIDWhenEmpty)
    {
        ID = generateIDWhenEmpty && id == Guid.Empty ? Guid.NewGuid() : id;
    }
}
