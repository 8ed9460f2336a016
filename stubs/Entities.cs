// Stand-in for the Galralin framework: the entity base types.
namespace Ixtetor.Galralin.Domain.Entities;

public interface IEntity<TKey>
{
    TKey Id { get; set; }
}

public abstract class Entity<TKey> : IEntity<TKey>
{
    public virtual TKey Id { get; set; } = default!;
}

public interface IHasCreationTime
{
    DateTime CreationTime { get; set; }
}
