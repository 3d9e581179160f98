/*
 * Registers a PostgreSQL data source factory through AddDatabase, passing along the caller's name.
 * Both public overloads lead to RegisterDatabase. The factory reads the connection string from
 * configuration, attaches the container's logger factory, runs any caller callback and builds the
 * source. Argument or format errors raised while parsing or building become
 * InvalidOperationException messages that name the ConnectionStrings key.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Ixvidor.Data.PostgreSql;

public static class PostgreSqlServiceCollectionExtensions
{
    public static IServiceCollection AddPostgreSqlDatabase(
        this IServiceCollection services,
        string? name = null,
        Action<NpgsqlDataSourceBuilder>? configure = null)
    {
        // Wraps the builder-only callback in the two-argument form by ignoring the provider; a
        // null callback stays null, so no configuration step runs.
        return RegisterDatabase(services, name, configure is null
            ? null : (_, builder) => configure(builder));
    }

    public static IServiceCollection AddPostgreSqlDatabase(
        this IServiceCollection services,
        Action<IServiceProvider, NpgsqlDataSourceBuilder> configure,
        string? name = null)
    {
        ArgumentNullException.ThrowIfNull(configure);
        return RegisterDatabase(services, name, configure);
    }

    private static IServiceCollection RegisterDatabase(
        IServiceCollection services,
        string? name,
        Action<IServiceProvider, NpgsqlDataSourceBuilder>? configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        return services.AddDatabase(
            provider =>
        {
            // A null name reads ConnectionStrings:Default, but AddDatabase still receives the
            // original, possibly null, name.
            var databaseName = name ?? "Default";
            var builder = ReadBuilder(provider.GetRequiredService<IConfiguration>(), databaseName);
            builder.UseLoggerFactory(provider.GetRequiredService<ILoggerFactory>());
            // Runs after the logger factory is attached, so the callback can override it.
            configure?.Invoke(provider, builder);

            try
            {
                return builder.Build();
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                // Only ArgumentException and FormatException are converted; any other exception
                // propagates unchanged.
                throw InvalidConfiguration(databaseName);
            }
        }, name);
    }

    private static NpgsqlDataSourceBuilder ReadBuilder(IConfiguration configuration, string name)
    {
        var connectionString = configuration.GetConnectionString(name);
        // A missing, empty or whitespace-only value gets the "must be configured" message instead
        // of the "not valid" one.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                $"ConnectionStrings:{name} must be configured for the PostgreSQL database.");
        }

        try
        {
            return new NpgsqlDataSourceBuilder(connectionString);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            throw InvalidConfiguration(name);
        }
    }

    private static InvalidOperationException InvalidConfiguration(string name)
    {
        return new InvalidOperationException(
            $"ConnectionStrings:{name} is not a valid PostgreSQL data source configuration.");
    }
}
