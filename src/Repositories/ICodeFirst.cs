using Garretor.Entities;

namespace Garretor.Repositories;

/// <summary>
/// Registers the entity types whose tables the repository keeps.
/// </summary>
public interface ICodeFirst
{
    void AddEntity<T>() where T : Entity;
}
