using System;
using DotNetCore.CAP;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Configuration extension of CAP
/// </summary>
public static class CapOptionsExtensions
{
    /// <summary>
    /// Use SqlSugar as the message storage.
    /// </summary>
    /// <param name="options"></param>
    public static CapOptions UseSqlSugar(
        this CapOptions options) =>
        UseSqlSugar(options, opt => { });

    /// <summary>
    /// Use SqlSugar as the message storage.
    /// </summary>
    /// <param name="options"></param>
    /// <param name="configure">Configure the storage options.</param>
    public static CapOptions UseSqlSugar(
        this CapOptions options,
        Action<SqlSugarOptions> configure)
    {
        // Fails fast here, not later when options are built.
        if (configure == null) throw new ArgumentNullException(nameof(configure));

        // The combined delegate runs after the caller's, so the CAP version always overrides any
        // version set by the caller.
        configure += opt => opt.Version = options.Version;

        options.RegisterExtension(new SqlSugarCapOptionsExtension(configure));

        return options;
    }
}
