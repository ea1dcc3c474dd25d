/*
 * Registers SqlSugar as CAP's storage. It adds a storage marker, singleton data storage and a
 * storage initializer, then the caller's options delegate and the ConfigureSqlSugarOptions check.
 */
using Rendanix.CAP.SqlSugar;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP;

internal class SqlSugarCapOptionsExtension : ICapOptionsExtension
{
    private readonly Action<SqlSugarOptions> _configure;

    public SqlSugarCapOptionsExtension(Action<SqlSugarOptions> configure)
    {
        _configure = configure;
    }

    public void AddServices(IServiceCollection services)
    {
        services.AddSingleton(new CapStorageMarkerService("SqlSugar"));

        services.AddSingleton<IDataStorage, SqlSugarDataStorage>();
        services.AddSingleton<IStorageInitializer, SqlSugarStorageInitializer>();

        // Registered before the check, so the caller's settings, including DbContextType, are
        // applied before the check reads them.
        services.Configure(_configure);

        services.AddSingleton<IConfigureOptions<SqlSugarOptions>, ConfigureSqlSugarOptions>();
    }
}
