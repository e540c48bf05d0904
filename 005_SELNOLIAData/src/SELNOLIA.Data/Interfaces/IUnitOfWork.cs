/*
 * Groups eight generic repositories, one per entity set the context maps, behind a single
 * SaveChangesAsync that returns an int. Implementations are disposable.
 */
using SELNOLIA.Core.Models;
using Empresa = SELNOLIA.Core.Entities.Empresa;

namespace SELNOLIA.Data.Interfaces;

public interface IUnitOfWork : IDisposable
{
    IGenericRepository<Usuario> Usuarios { get; }
    IGenericRepository<Rol> Roles { get; }
    IGenericRepository<Permiso> Permisos { get; }
    IGenericRepository<Empresa> Empresas { get; }
    IGenericRepository<Licencia> Licencias { get; }
    IGenericRepository<Producto> Productos { get; }
    IGenericRepository<Categoria> Categorias { get; }
    IGenericRepository<Proveedor> Proveedores { get; }

    Task<int> SaveChangesAsync();
}
