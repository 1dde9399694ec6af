namespace Ease.Framework.Core.Models;

/// <summary>
/// Base entity class with common properties
/// </summary>
public abstract class BaseEntity
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }
    public bool IsDeleted { get; set; }
    public string TenantId { get; set; } = "default";

    /// <summary>
    /// Each new instance gets a fresh Id and sets CreatedAt and UpdatedAt separately, so the two
    /// can differ by a few ticks.
    /// </summary>
    protected BaseEntity()
    {
        Id = Guid.NewGuid();
        CreatedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
        IsDeleted = false;
    }

    /// <summary>
    /// Marks entity as deleted (soft delete)
    /// </summary>
    public virtual void SoftDelete(string deletedBy)
    {
        // Only flags and timestamps change here, so the record stays in storage. Filtering out
        // deleted rows is up to the queries.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        UpdatedBy = deletedBy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Restores a soft deleted entity
    /// </summary>
    public virtual void Restore(string restoredBy)
    {
        // Restore clears DeletedAt but leaves CreatedAt and CreatedBy untouched.
        IsDeleted = false;
        DeletedAt = null;
        UpdatedBy = restoredBy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Updates the entity's modification timestamp
    /// </summary>
    public virtual void MarkAsUpdated(string updatedBy)
    {
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }
}
