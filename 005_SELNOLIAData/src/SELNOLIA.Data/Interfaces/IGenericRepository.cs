/*
 * Declares async read, query and add operations, plus synchronous update and delete, for one
 * entity type.
 */
using System.Linq.Expressions;

namespace SELNOLIA.Data.Interfaces;

public interface IGenericRepository<T> where T : class
{
    Task<IEnumerable<T>> GetAllAsync();
    Task<T?> GetByIdAsync(int id);
    Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate);
    Task AddAsync(T entity);
    void Update(T entity);
    void Delete(T entity);
}
