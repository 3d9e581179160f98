using System;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;

namespace Ixvidor.Data;

public static class DatabaseServiceCollectionExtensions
{
    // A null name registers the container's plain DbDataSource; a name registers it keyed by that name.
    public static IServiceCollection AddDatabase(
        this IServiceCollection services,
        Func<IServiceProvider, DbDataSource> factory,
        string? name)
    {
        return services.AddKeyedSingleton<DbDataSource>(name, (provider, _) => factory(provider));
    }
}
