/*
 * Builds SQL Server-backed EF Core contexts and defines the model they expose. A host first hands
 * DbContextFactory a connection-string resolver through Configure. The parameterless Create then
 * calls that resolver and passes the result to the string overload, which sets up UseSqlServer
 * options and returns a new SELNOLIADbContext. The context maps eight entity sets to named tables
 * with explicit keys and two unique indexes.
 */
using Microsoft.EntityFrameworkCore;
using SELNOLIA.Core.Models;
using Empresa = SELNOLIA.Core.Entities.Empresa;

namespace SELNOLIA.Data.Context;

public static class DbContextFactory
{
    /// <summary>
    /// Shared by every caller in the process. It is null until Configure runs, and a later
    /// Configure call replaces it.
    /// </summary>
    private static Func<string>? _connectionResolver;

    public static void Configure(Func<string> connectionResolver)
    {
        ArgumentNullException.ThrowIfNull(connectionResolver);
        _connectionResolver = connectionResolver;
    }

    public static SELNOLIADbContext Create()
    {
        // The resolver is called on each Create, so a resolver that reads changing settings gives
        // each new context the current connection string.
        var resolver = _connectionResolver ?? throw new InvalidOperationException(
            "Debe configurar la conexion EF desde el host antes de crear el contexto.");
        return Create(resolver());
    }

    public static SELNOLIADbContext Create(string connectionString)
    {
        // Null, empty or whitespace-only strings are rejected before any options are built. Each
        // call returns a new context, which the caller owns and disposes.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var builder = new DbContextOptionsBuilder<SELNOLIADbContext>();

        builder.UseSqlServer(connectionString);

        return new SELNOLIADbContext(builder.Options);
    }
}

public class SELNOLIADbContext : DbContext
{
    public SELNOLIADbContext(DbContextOptions<SELNOLIADbContext> options)
        : base(options)
    {
    }

    public DbSet<Usuario> Usuarios { get; set; }
    public DbSet<Rol> Roles { get; set; }
    public DbSet<Permiso> Permisos { get; set; }
    public DbSet<Empresa> Empresas { get; set; }
    public DbSet<Licencia> Licencias { get; set; }
    public DbSet<Producto> Productos { get; set; }
    public DbSet<Categoria> Categorias { get; set; }
    public DbSet<Proveedor> Proveedores { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<Usuario>().ToTable("Usuarios").HasKey(x => x.UsuarioId);
        modelBuilder.Entity<Rol>().ToTable("Roles").HasKey(x => x.RolId);
        modelBuilder.Entity<Permiso>().ToTable("Permisos").HasKey(x => x.PermisoId);
        modelBuilder.Entity<Empresa>().ToTable("Empresas").HasKey(x => x.EmpresaId);
        modelBuilder.Entity<Licencia>().ToTable("Licencias").HasKey(x => x.LicenciaId);
        modelBuilder.Entity<Producto>().ToTable("Productos").HasKey(x => x.ProductoId);
        modelBuilder.Entity<Categoria>().ToTable("Categorias").HasKey(x => x.CategoriaId);
        modelBuilder.Entity<Proveedor>().ToTable("Proveedores").HasKey(x => x.ProveedorId);

        // A second Usuario with an existing UsuarioLogin fails on save at this unique index, and
        // the same holds for Producto.Codigo below.
        modelBuilder.Entity<Usuario>()
            .HasIndex(x => x.UsuarioLogin)
            .IsUnique();

        modelBuilder.Entity<Producto>()
            .HasIndex(x => x.Codigo)
            .IsUnique();
    }
}
