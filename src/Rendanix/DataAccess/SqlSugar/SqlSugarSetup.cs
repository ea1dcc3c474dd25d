using Microsoft.Extensions.DependencyInjection;
using Rendanix.DataAccess.SqlSugar.Configuration;
using SqlSugar;

namespace Rendanix.DataAccess.SqlSugar;

public static class SqlSugarSetup
{
    /// <summary>
    /// Keeps the connections in SqlSugarContext and gives each DI scope one client on the default
    /// connection, which its repositories and SqlTransaction share.
    /// </summary>
    public static IServiceCollection AddSqlSugar(this IServiceCollection services,
        params DbConnectionConfig[] connectionConfigs)
    {
        SqlSugarContext.DbConnectionOptions = new DbConnectionOptions { ConnectionConfigs = connectionConfigs.ToList() };
        SqlSugarContext.Tenant = new SqlSugarScope(connectionConfigs.ToList<ConnectionConfig>());
        services.AddScoped<ISqlSugarClient>(_ => new SqlSugarClient(connectionConfigs[0]));
        services.AddScoped(typeof(ISqlSugarRepository<>), typeof(SqlSugarRepository<>));
        return services;
    }
}
