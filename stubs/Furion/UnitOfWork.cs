// Stand-in for Furion (not served here): the unit-of-work contract that SqlSugarUnitOfWork implements.
// The web framework that calls a unit of work around a request is not rebuilt; its caller does that part.
using Microsoft.AspNetCore.Mvc.Filters;

namespace Furion.DatabaseAccessor;

/// <summary>
/// Called around one request: begin, then commit or roll back, then completed.
/// </summary>
public interface IUnitOfWork
{
    void BeginTransaction(FilterContext context, UnitOfWorkAttribute unitOfWork);

    void CommitTransaction(FilterContext resultContext, UnitOfWorkAttribute unitOfWork);

    void RollbackTransaction(FilterContext resultContext, UnitOfWorkAttribute unitOfWork);

    void OnCompleted(FilterContext context, FilterContext resultContext);
}

/// <summary>
/// Marks an action that runs inside a unit of work.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class UnitOfWorkAttribute : Attribute
{
}
