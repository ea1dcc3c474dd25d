using Rendanix.DataAccess.SqlSugar.Configuration;
using SqlSugar;

namespace Rendanix.DataAccess.SqlSugar;

/// <summary>
/// The connections that AddSqlSugar registered, for code that runs outside a DI scope.
/// </summary>
public static class SqlSugarContext
{
    public static DbConnectionOptions DbConnectionOptions { get; internal set; } = new();

    /// <summary>
    /// A SqlSugarScope over all the connections.
    /// </summary>
    public static ISqlSugarClient? Tenant { get; internal set; }
}
