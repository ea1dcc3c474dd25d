using System;

namespace DotNetCore.CAP;

public class EFOptions
{
    /// <summary>
    /// Used as both the EF schema and the default table prefix.
    /// </summary>
    public const string DefaultSchema = "cap";

    internal Type? DbContextType { get; set; }

    public string TableNamePrefix { get; set; } = DefaultSchema;

    /// <summary>
    /// Messages are tagged with this version; UseSqlSugar sets it to CapOptions.Version.
    /// </summary>
    internal string Version { get; set; } = "v1";
}
