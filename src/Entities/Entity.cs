using System;

namespace Garretor.Entities;

/// <summary>
/// Base of every stored entity: a table key and the time the entity was stored.
/// </summary>
public abstract class Entity
{
    public long Id { get; set; }

    /// <summary>
    /// Set to DateTime.Now on insert when still null.
    /// </summary>
    public DateTime? CreationTime { get; set; }
}
