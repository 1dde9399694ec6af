using Ease.Framework.Core.Models;

namespace Ease.Framework.Core.Interfaces;

/// <summary>
/// Generic repository interface for data access operations
/// </summary>
/// <typeparam name="T">Entity type</typeparam>
public interface IRepository<T> where T : class
{
    /// <summary>
    /// Gets an entity by its unique identifier
    /// </summary>
    /// <param name="id">Entity identifier</param>
    /// <returns>Entity or null if not found</returns>
    Task<T?> GetByIdAsync(Guid id);

    /// <summary>
    /// Gets all entities
    /// </summary>
    /// <returns>Collection of entities</returns>
    Task<IEnumerable<T>> GetAllAsync();

    /// <summary>
    /// Gets entities matching a predicate
    /// </summary>
    /// <param name="predicate">Filter predicate</param>
    /// <returns>Collection of matching entities</returns>
    Task<IEnumerable<T>> GetAsync(Func<T, bool> predicate);

    /// <summary>
    /// Gets entities with pagination support
    /// </summary>
    /// <param name="page">Page number (1-indexed)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <returns>Paginated result</returns>
    Task<PagedResult<T>> GetPagedAsync(int page, int pageSize);

    /// <summary>
    /// Gets the first entity matching a predicate or null
    /// </summary>
    /// <param name="predicate">Filter predicate</param>
    /// <returns>First matching entity or null</returns>
    Task<T?> FirstOrDefaultAsync(Func<T, bool> predicate);

    /// <summary>
    /// Checks if any entity matches the predicate
    /// </summary>
    /// <param name="predicate">Filter predicate</param>
    /// <returns>True if any entity matches</returns>
    Task<bool> AnyAsync(Func<T, bool> predicate);

    /// <summary>
    /// Adds a new entity
    /// </summary>
    /// <param name="entity">Entity to add</param>
    /// <returns>Task representing the async operation</returns>
    Task AddAsync(T entity);

    /// <summary>
    /// Adds multiple entities
    /// </summary>
    /// <param name="entities">Entities to add</param>
    /// <returns>Task representing the async operation</returns>
    Task AddRangeAsync(IEnumerable<T> entities);

    /// <summary>
    /// Updates an existing entity
    /// </summary>
    /// <param name="entity">Entity to update</param>
    /// <returns>Task representing the async operation</returns>
    Task UpdateAsync(T entity);

    /// <summary>
    /// Deletes an entity by ID (hard delete)
    /// </summary>
    /// <param name="id">Entity identifier</param>
    /// <returns>Task representing the async operation</returns>
    Task DeleteAsync(Guid id);

    /// <summary>
    /// Deletes multiple entities
    /// </summary>
    /// <param name="entities">Entities to delete</param>
    /// <returns>Task representing the async operation</returns>
    Task DeleteRangeAsync(IEnumerable<T> entities);

    /// <summary>
    /// Soft deletes an entity by ID
    /// </summary>
    /// <param name="id">Entity identifier</param>
    /// <param name="deletedBy">User performing the delete</param>
    /// <returns>Task representing the async operation</returns>
    Task SoftDeleteAsync(Guid id, string deletedBy);

    /// <summary>
    /// Restores a soft deleted entity
    /// </summary>
    /// <param name="id">Entity identifier</param>
    /// <param name="restoredBy">User performing the restore</param>
    /// <returns>Task representing the async operation</returns>
    Task RestoreAsync(Guid id, string restoredBy);

    /// <summary>
    /// Gets the total count of entities
    /// </summary>
    /// <returns>Total count</returns>
    Task<int> CountAsync();

    /// <summary>
    /// Gets the count of entities matching a predicate
    /// </summary>
    /// <param name="predicate">Filter predicate</param>
    /// <returns>Count of matching entities</returns>
    Task<int> CountAsync(Func<T, bool> predicate);

    /// <summary>
    /// Saves changes to the database
    /// </summary>
    /// <returns>Number of affected rows</returns>
    Task<int> SaveChangesAsync();

    /// <summary>
    /// Executes an action within a transaction
    /// </summary>
    /// <param name="action">Action to execute</param>
    /// <returns>Task representing the async operation</returns>
    Task ExecuteInTransactionAsync(Func<Task> action);
}

/// <summary>
/// Generic repository interface with filtering support
/// </summary>
/// <typeparam name="T">Entity type</typeparam>
/// <typeparam name="TFilter">Filter type</typeparam>
public interface IRepository<T, TFilter> : IRepository<T> where T : class
{
    /// <summary>
    /// Gets entities with filtering and pagination
    /// </summary>
    /// <param name="filter">Filter criteria</param>
    /// <returns>Filtered and paginated result</returns>
    Task<PagedResult<T>> GetFilteredAsync(TFilter filter);
}

/// <summary>
/// Represents a paginated result set
/// </summary>
/// <typeparam name="T">Entity type</typeparam>
public class PagedResult<T>
{
    /// <summary>
    /// Items in the current page
    /// </summary>
    public IEnumerable<T> Items { get; set; } = null!;

    /// <summary>
    /// Total count of all items
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Current page number (1-indexed)
    /// </summary>
    public int Page { get; set; }

    /// <summary>
    /// Number of items per page
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Total number of pages
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);

    /// <summary>
    /// Indicates if there is a previous page
    /// </summary>
    public bool HasPreviousPage => Page > 1;

    /// <summary>
    /// Indicates if there is a next page
    /// </summary>
    public bool HasNextPage => Page < TotalPages;
}
