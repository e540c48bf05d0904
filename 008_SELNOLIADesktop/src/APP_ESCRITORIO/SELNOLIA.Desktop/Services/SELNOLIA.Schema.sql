-- SELNOLIA Enterprise: esquema base (SQL Server).
-- DatabaseInitializerService lo ejecuta cuando dbo.Usuarios no existe; despues aplica sus
-- tablas/columnas de ejecucion y datos base, y DatabaseMigrationService las migraciones F19+.
-- Las columnas que agregan el inicializador o las migraciones se dejan a ellos, salvo las que
-- los datos base del inicializador insertan antes de las migraciones (Usuarios.IntentosFallidos,
-- BloqueadoHasta, UltimoAcceso y Permisos.Activo; F19/F22 las encuentran y siguen).
-- dbo.Usuarios se crea al final: si el script se interrumpe, el siguiente inicio lo reintenta.

IF OBJECT_ID('dbo.Empresas', 'U') IS NULL
CREATE TABLE dbo.Empresas
(
    EmpresaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(200) NOT NULL,
    RNC NVARCHAR(30) NULL,
    Direccion NVARCHAR(300) NULL,
    Telefono NVARCHAR(30) NULL,
    Correo NVARCHAR(150) NULL,
    LogoPath NVARCHAR(600) NULL,
    Moneda NVARCHAR(10) NOT NULL DEFAULT ('DOP'),
    ImpuestoPorDefecto DECIMAL(18,2) NOT NULL DEFAULT (18),
    Activo BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Sucursales', 'U') IS NULL
CREATE TABLE dbo.Sucursales
(
    SucursalId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpresaId INT NOT NULL REFERENCES dbo.Empresas(EmpresaId),
    Nombre NVARCHAR(150) NOT NULL,
    Direccion NVARCHAR(300) NULL,
    Telefono NVARCHAR(30) NULL,
    Activo BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.ConfiguracionSistema', 'U') IS NULL
CREATE TABLE dbo.ConfiguracionSistema
(
    ConfiguracionId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpresaId INT NOT NULL,
    Tema NVARCHAR(50) NULL,
    Idioma NVARCHAR(20) NULL,
    ZonaHoraria NVARCHAR(100) NULL,
    SMTPServidor NVARCHAR(200) NULL,
    SMTPPuerto INT NULL,
    SMTPUsuario NVARCHAR(200) NULL,
    SMTPPasswordProtegido NVARCHAR(MAX) NULL,
    FechaActualizacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.ConfiguracionBaseDatos', 'U') IS NULL
CREATE TABLE dbo.ConfiguracionBaseDatos
(
    ConfiguracionBaseDatosId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpresaId INT NOT NULL,
    Servidor NVARCHAR(200) NOT NULL,
    BaseDatos NVARCHAR(128) NOT NULL,
    TipoAutenticacion NVARCHAR(30) NOT NULL,
    UsuarioBD NVARCHAR(128) NULL,
    PasswordProtegido NVARCHAR(MAX) NULL,
    Activo BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Roles', 'U') IS NULL
CREATE TABLE dbo.Roles
(
    RolId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(100) NOT NULL,
    Descripcion NVARCHAR(250) NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Permisos', 'U') IS NULL
CREATE TABLE dbo.Permisos
(
    PermisoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Modulo NVARCHAR(80) NOT NULL,
    Accion NVARCHAR(80) NOT NULL,
    Descripcion NVARCHAR(250) NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.RolPermisos', 'U') IS NULL
CREATE TABLE dbo.RolPermisos
(
    RolId INT NOT NULL REFERENCES dbo.Roles(RolId),
    PermisoId INT NOT NULL REFERENCES dbo.Permisos(PermisoId),
    Permitido BIT NOT NULL DEFAULT (1),
    PRIMARY KEY (RolId, PermisoId)
);
GO

IF OBJECT_ID('dbo.MetodosPago', 'U') IS NULL
CREATE TABLE dbo.MetodosPago
(
    MetodoPagoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(80) NOT NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Licencias', 'U') IS NULL
CREATE TABLE dbo.Licencias
(
    LicenciaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpresaId INT NULL,
    TipoLicencia NVARCHAR(50) NOT NULL,
    Serial NVARCHAR(800) NOT NULL,
    FirmaDigital NVARCHAR(200) NULL,
    FechaActivacion DATETIME2 NULL,
    FechaExpiracion DATETIME2 NULL,
    Estado NVARCHAR(30) NOT NULL,
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    EquipoId NVARCHAR(200) NULL,
    UsuarioActivacion NVARCHAR(150) NULL,
    Observacion NVARCHAR(1000) NULL
);
GO

IF OBJECT_ID('dbo.HistorialLicencias', 'U') IS NULL
CREATE TABLE dbo.HistorialLicencias
(
    HistorialLicenciaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LicenciaId INT NOT NULL,
    Accion NVARCHAR(100) NOT NULL,
    Descripcion NVARCHAR(1000) NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.AuditoriaEventos', 'U') IS NULL
CREATE TABLE dbo.AuditoriaEventos
(
    AuditoriaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UsuarioId INT NULL,
    Modulo NVARCHAR(100) NOT NULL,
    Accion NVARCHAR(100) NOT NULL,
    Descripcion NVARCHAR(MAX) NULL,
    TablaAfectada NVARCHAR(100) NULL,
    RegistroId NVARCHAR(100) NULL,
    IP NVARCHAR(150) NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.IncidentesSistema', 'U') IS NULL
CREATE TABLE dbo.IncidentesSistema
(
    IncidenteId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo NVARCHAR(40) NOT NULL,
    Modulo NVARCHAR(100) NOT NULL,
    Detalle NVARCHAR(MAX) NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.BackupHistorial', 'U') IS NULL
CREATE TABLE dbo.BackupHistorial
(
    BackupHistorialId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NombreArchivo NVARCHAR(260) NOT NULL,
    Ruta NVARCHAR(600) NOT NULL,
    TamanoMB DECIMAL(18,2) NOT NULL DEFAULT (0),
    Tipo NVARCHAR(50) NOT NULL,
    Exitoso BIT NOT NULL,
    Observacion NVARCHAR(500) NULL,
    UsuarioId INT NULL,
    Equipo NVARCHAR(150) NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Alertas', 'U') IS NULL
CREATE TABLE dbo.Alertas
(
    AlertaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TipoAlerta NVARCHAR(50) NOT NULL,
    Titulo NVARCHAR(200) NOT NULL,
    Mensaje NVARCHAR(MAX) NOT NULL,
    Nivel NVARCHAR(30) NOT NULL,
    Leida BIT NOT NULL DEFAULT (0),
    Activa BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Categorias', 'U') IS NULL
CREATE TABLE dbo.Categorias
(
    CategoriaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(150) NOT NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Marcas', 'U') IS NULL
CREATE TABLE dbo.Marcas
(
    MarcaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(150) NOT NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Productos', 'U') IS NULL
CREATE TABLE dbo.Productos
(
    ProductoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo NVARCHAR(80) NOT NULL,
    Nombre NVARCHAR(250) NOT NULL,
    Descripcion NVARCHAR(500) NULL,
    CategoriaId INT NULL,
    MarcaId INT NULL,
    UnidadMedidaId INT NULL,
    Costo DECIMAL(18,2) NOT NULL DEFAULT (0),
    Precio DECIMAL(18,2) NOT NULL DEFAULT (0),
    ITBIS DECIMAL(18,2) NOT NULL DEFAULT (0),
    ManejaLote BIT NOT NULL DEFAULT (0),
    ManejaVencimiento BIT NOT NULL DEFAULT (0),
    Activo BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Inventario', 'U') IS NULL
CREATE TABLE dbo.Inventario
(
    InventarioId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProductoId INT NOT NULL REFERENCES dbo.Productos(ProductoId),
    SucursalId INT NOT NULL,
    Existencia DECIMAL(18,2) NOT NULL DEFAULT (0),
    Minimo DECIMAL(18,2) NOT NULL DEFAULT (0),
    Maximo DECIMAL(18,2) NOT NULL DEFAULT (0)
);
GO

IF OBJECT_ID('dbo.Lotes', 'U') IS NULL
CREATE TABLE dbo.Lotes
(
    LoteId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProductoId INT NOT NULL REFERENCES dbo.Productos(ProductoId),
    SucursalId INT NULL,
    NumeroLote NVARCHAR(80) NOT NULL,
    FechaVencimiento DATE NULL,
    Cantidad DECIMAL(18,2) NOT NULL DEFAULT (0),
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Kardex', 'U') IS NULL
CREATE TABLE dbo.Kardex
(
    KardexId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProductoId INT NOT NULL,
    TipoMovimiento NVARCHAR(50) NOT NULL,
    Referencia NVARCHAR(250) NULL,
    Entrada DECIMAL(18,2) NOT NULL DEFAULT (0),
    Salida DECIMAL(18,2) NOT NULL DEFAULT (0),
    ExistenciaAnterior DECIMAL(18,2) NOT NULL DEFAULT (0),
    ExistenciaNueva DECIMAL(18,2) NOT NULL DEFAULT (0),
    UsuarioId INT NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.MovimientosInventario', 'U') IS NULL
CREATE TABLE dbo.MovimientosInventario
(
    MovimientoInventarioId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProductoId INT NOT NULL,
    SucursalId INT NOT NULL,
    TipoMovimiento NVARCHAR(50) NOT NULL,
    Cantidad DECIMAL(18,2) NOT NULL,
    CostoUnitario DECIMAL(18,2) NULL,
    Referencia NVARCHAR(250) NULL,
    UsuarioId INT NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Clientes', 'U') IS NULL
CREATE TABLE dbo.Clientes
(
    ClienteId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(200) NOT NULL,
    Cedula NVARCHAR(30) NULL,
    RNC NVARCHAR(30) NULL,
    Telefono NVARCHAR(30) NULL,
    Correo NVARCHAR(150) NULL,
    Direccion NVARCHAR(300) NULL,
    Activo BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Proveedores', 'U') IS NULL
CREATE TABLE dbo.Proveedores
(
    ProveedorId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(200) NOT NULL,
    RNC NVARCHAR(30) NULL,
    Telefono NVARCHAR(30) NULL,
    Correo NVARCHAR(150) NULL,
    Direccion NVARCHAR(300) NULL,
    Activo BIT NOT NULL DEFAULT (1),
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Caja', 'U') IS NULL
CREATE TABLE dbo.Caja
(
    CajaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UsuarioId INT NOT NULL,
    SucursalId INT NOT NULL,
    FechaApertura DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    FechaCierre DATETIME2 NULL,
    MontoInicial DECIMAL(18,2) NOT NULL DEFAULT (0),
    MontoFinal DECIMAL(18,2) NULL,
    Estado NVARCHAR(30) NOT NULL
);
GO

IF OBJECT_ID('dbo.MovimientosCaja', 'U') IS NULL
CREATE TABLE dbo.MovimientosCaja
(
    MovimientoCajaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CajaId BIGINT NOT NULL REFERENCES dbo.Caja(CajaId),
    TipoMovimiento NVARCHAR(30) NOT NULL,
    Monto DECIMAL(18,2) NOT NULL,
    Concepto NVARCHAR(250) NULL,
    Referencia NVARCHAR(250) NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Ventas', 'U') IS NULL
CREATE TABLE dbo.Ventas
(
    VentaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClienteId INT NULL,
    UsuarioId INT NOT NULL,
    SucursalId INT NOT NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    Subtotal DECIMAL(18,2) NOT NULL DEFAULT (0),
    Descuento DECIMAL(18,2) NOT NULL DEFAULT (0),
    Impuesto DECIMAL(18,2) NOT NULL DEFAULT (0),
    Total DECIMAL(18,2) NOT NULL DEFAULT (0),
    Estado NVARCHAR(30) NOT NULL
);
GO

IF OBJECT_ID('dbo.VentaDetalles', 'U') IS NULL
CREATE TABLE dbo.VentaDetalles
(
    VentaDetalleId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    VentaId BIGINT NOT NULL REFERENCES dbo.Ventas(VentaId),
    ProductoId INT NOT NULL,
    Cantidad DECIMAL(18,2) NOT NULL,
    Precio DECIMAL(18,2) NOT NULL,
    Descuento DECIMAL(18,2) NOT NULL DEFAULT (0),
    Impuesto DECIMAL(18,2) NOT NULL DEFAULT (0),
    TotalLinea DECIMAL(18,2) NOT NULL
);
GO

IF OBJECT_ID('dbo.Compras', 'U') IS NULL
CREATE TABLE dbo.Compras
(
    CompraId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProveedorId INT NOT NULL,
    UsuarioId INT NOT NULL,
    SucursalId INT NOT NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    Subtotal DECIMAL(18,2) NOT NULL DEFAULT (0),
    Impuesto DECIMAL(18,2) NOT NULL DEFAULT (0),
    Total DECIMAL(18,2) NOT NULL DEFAULT (0),
    Estado NVARCHAR(30) NOT NULL
);
GO

IF OBJECT_ID('dbo.CompraDetalles', 'U') IS NULL
CREATE TABLE dbo.CompraDetalles
(
    CompraDetalleId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompraId BIGINT NOT NULL REFERENCES dbo.Compras(CompraId),
    ProductoId INT NOT NULL,
    Cantidad DECIMAL(18,2) NOT NULL,
    Costo DECIMAL(18,2) NOT NULL,
    Impuesto DECIMAL(18,2) NOT NULL DEFAULT (0),
    TotalLinea DECIMAL(18,2) NOT NULL
);
GO

IF OBJECT_ID('dbo.Pagos', 'U') IS NULL
CREATE TABLE dbo.Pagos
(
    PagoId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    VentaId BIGINT NULL,
    CompraId BIGINT NULL,
    MetodoPagoId INT NULL,
    Monto DECIMAL(18,2) NOT NULL,
    Referencia NVARCHAR(250) NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.CuentasPorCobrar', 'U') IS NULL
CREATE TABLE dbo.CuentasPorCobrar
(
    CuentaCobrarId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClienteId INT NOT NULL,
    VentaId BIGINT NULL,
    MontoOriginal DECIMAL(18,2) NOT NULL,
    MontoPendiente DECIMAL(18,2) NOT NULL,
    FechaVencimiento DATE NOT NULL,
    Estado NVARCHAR(30) NOT NULL DEFAULT ('Pendiente')
);
GO

IF OBJECT_ID('dbo.CuentasPorPagar', 'U') IS NULL
CREATE TABLE dbo.CuentasPorPagar
(
    CuentaPagarId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ProveedorId INT NOT NULL,
    CompraId BIGINT NULL,
    MontoOriginal DECIMAL(18,2) NOT NULL,
    MontoPendiente DECIMAL(18,2) NOT NULL,
    FechaVencimiento DATE NOT NULL,
    Estado NVARCHAR(30) NOT NULL DEFAULT ('Pendiente')
);
GO

IF OBJECT_ID('dbo.NotasCredito', 'U') IS NULL
CREATE TABLE dbo.NotasCredito
(
    NotaCreditoId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FacturaElectronicaId BIGINT NULL,
    NCF NVARCHAR(50) NULL,
    Monto DECIMAL(18,2) NOT NULL,
    Motivo NVARCHAR(1500) NOT NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.Bancos', 'U') IS NULL
CREATE TABLE dbo.Bancos
(
    BancoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(150) NOT NULL,
    NumeroCuenta NVARCHAR(60) NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Conciliaciones', 'U') IS NULL
CREATE TABLE dbo.Conciliaciones
(
    ConciliacionId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BancoId INT NOT NULL REFERENCES dbo.Bancos(BancoId),
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    MontoBanco DECIMAL(18,2) NOT NULL,
    MontoSistema DECIMAL(18,2) NOT NULL,
    Estado NVARCHAR(30) NOT NULL
);
GO

IF OBJECT_ID('dbo.Departamentos', 'U') IS NULL
CREATE TABLE dbo.Departamentos
(
    DepartamentoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(150) NOT NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Cargos', 'U') IS NULL
CREATE TABLE dbo.Cargos
(
    CargoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(150) NOT NULL,
    DepartamentoId INT NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Empleados', 'U') IS NULL
CREATE TABLE dbo.Empleados
(
    EmpleadoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nombre NVARCHAR(200) NOT NULL,
    Cedula NVARCHAR(30) NULL,
    Telefono NVARCHAR(30) NULL,
    Correo NVARCHAR(150) NULL,
    Direccion NVARCHAR(300) NULL,
    CargoId INT NULL,
    DepartamentoId INT NULL,
    SalarioBase DECIMAL(18,2) NOT NULL DEFAULT (0),
    FechaIngreso DATE NOT NULL,
    Activo BIT NOT NULL DEFAULT (1)
);
GO

IF OBJECT_ID('dbo.Asistencias', 'U') IS NULL
CREATE TABLE dbo.Asistencias
(
    AsistenciaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpleadoId INT NOT NULL REFERENCES dbo.Empleados(EmpleadoId),
    Fecha DATE NOT NULL,
    HoraEntrada TIME NULL,
    HoraSalida TIME NULL,
    Estado NVARCHAR(30) NULL
);
GO

IF OBJECT_ID('dbo.Vacaciones', 'U') IS NULL
CREATE TABLE dbo.Vacaciones
(
    VacacionId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpleadoId INT NOT NULL REFERENCES dbo.Empleados(EmpleadoId),
    FechaInicio DATE NOT NULL,
    FechaFin DATE NOT NULL,
    Estado NVARCHAR(30) NOT NULL
);
GO

IF OBJECT_ID('dbo.Nominas', 'U') IS NULL
CREATE TABLE dbo.Nominas
(
    NominaId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FechaInicio DATE NOT NULL,
    FechaFin DATE NOT NULL,
    FechaPago DATETIME2 NULL,
    TotalBruto DECIMAL(18,2) NOT NULL DEFAULT (0),
    TotalDeducciones DECIMAL(18,2) NOT NULL DEFAULT (0),
    TotalBonificaciones DECIMAL(18,2) NOT NULL DEFAULT (0),
    TotalNeto DECIMAL(18,2) NOT NULL DEFAULT (0),
    Estado NVARCHAR(30) NOT NULL,
    Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME()
);
GO

IF OBJECT_ID('dbo.NominaDetalles', 'U') IS NULL
CREATE TABLE dbo.NominaDetalles
(
    NominaDetalleId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NominaId BIGINT NOT NULL REFERENCES dbo.Nominas(NominaId),
    EmpleadoId INT NOT NULL,
    Salario DECIMAL(18,2) NOT NULL DEFAULT (0),
    HorasExtras DECIMAL(18,2) NOT NULL DEFAULT (0),
    Bonificaciones DECIMAL(18,2) NOT NULL DEFAULT (0),
    Deducciones DECIMAL(18,2) NOT NULL DEFAULT (0),
    Neto DECIMAL(18,2) NOT NULL DEFAULT (0)
);
GO

IF OBJECT_ID('dbo.RecuperacionPassword', 'U') IS NULL
CREATE TABLE dbo.RecuperacionPassword
(
    RecuperacionId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UsuarioId INT NOT NULL,
    CodigoVerificacion NVARCHAR(200) NOT NULL,
    FechaSolicitud DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    FechaExpiracion DATETIME2 NOT NULL,
    Usado BIT NOT NULL DEFAULT (0)
);
GO

IF OBJECT_ID('dbo.Usuarios', 'U') IS NULL
CREATE TABLE dbo.Usuarios
(
    UsuarioId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EmpresaId INT NULL,
    Nombre NVARCHAR(200) NOT NULL,
    UsuarioLogin NVARCHAR(100) NOT NULL,
    PasswordHash NVARCHAR(200) NOT NULL,
    Correo NVARCHAR(150) NULL,
    Telefono NVARCHAR(30) NULL,
    Activo BIT NOT NULL DEFAULT (1),
    IntentosFallidos INT NOT NULL DEFAULT (0),
    BloqueadoHasta DATETIME NULL,
    UltimoAcceso DATETIME NULL,
    FechaCreacion DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    ResetToken NVARCHAR(200) NULL,
    ResetTokenExpira DATETIME2 NULL,
    RequiereCambioPassword BIT NOT NULL DEFAULT (0),
    EsCuentaMaestra BIT NOT NULL DEFAULT (0)
);
GO

IF OBJECT_ID('dbo.UsuarioRoles', 'U') IS NULL
CREATE TABLE dbo.UsuarioRoles
(
    UsuarioId INT NOT NULL REFERENCES dbo.Usuarios(UsuarioId),
    RolId INT NOT NULL REFERENCES dbo.Roles(RolId),
    PRIMARY KEY (UsuarioId, RolId)
);
GO
