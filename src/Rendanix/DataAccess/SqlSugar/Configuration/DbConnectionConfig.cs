using SqlSugar;

namespace Rendanix.DataAccess.SqlSugar.Configuration;

/// <summary>
/// One database connection of the application, told apart by its ConfigId.
/// </summary>
public class DbConnectionConfig : ConnectionConfig
{
}

public class DbConnectionOptions
{
    /// <summary>
    /// The first connection is the default one.
    /// </summary>
    public List<DbConnectionConfig> ConnectionConfigs { get; set; } = new();
}
