/*
 * Checks SqlSugarOptions when the options system builds them. If a DbContext type was set, it
 * rejects a context type that uses ICapPublisher, because that would make the context and the
 * publisher depend on each other. It then resolves the context in a short-lived scope and requires
 * a non-blank connection string. When no DbContext type is set, nothing is checked.
 */
using DotNetCore.CAP.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP;

internal class ConfigureSqlSugarOptions : IConfigureOptions<SqlSugarOptions>
{
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public ConfigureSqlSugarOptions(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    public void Configure(SqlSugarOptions options)
    {
        if (options.DbContextType != null)
        {
            var contextType = options.DbContextType;
            // IsUsingType takes the type by ref, so it gets a local copy and can't overwrite
            // options.DbContextType.
            if (Helper.IsUsingType<ICapPublisher>(ref contextType))
                throw new InvalidOperationException(
                    "We detected that you are using ICapPublisher in DbContext, please change the configuration to use the storage extension directly to avoid circular references! eg:  x.UseSqlSugar()");

            // The scope and the context are disposed once the connection string has been read, so
            // nothing resolved here outlives the check.
            using var scope = _serviceScopeFactory.CreateScope();
            var provider = scope.ServiceProvider;
            using var dbContext =
                (DbContext)provider.GetRequiredService(options.DbContextType);

            var connectionString = dbContext.Database.GetConnectionString();
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentNullException(connectionString);
        }
    }
}
