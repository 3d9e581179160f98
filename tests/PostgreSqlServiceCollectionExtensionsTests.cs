/*
 * Tests the PostgreSQL registration extensions by building real service providers over in-memory
 * configuration and resolving DbDataSource instances, plain or keyed. The test class is itself the
 * logging provider, so each logger category the container hands out lands in the list, which tests
 * clear and inspect to see which logger factory a source was built with.
 */
using System.Data.Common;
using Ixvidor.Data.PostgreSql;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;

/// <summary>
/// Deriving from List&lt;string&gt; lets Add, Clear and the collection asserts work directly on the
/// recorded categories.
/// </summary>
public class PostgreSqlServiceCollectionExtensionsTests : List<string>, ILoggerProvider
{
    // The test records the logger categories that the container's logger factory hands out.
    public ILogger CreateLogger(string category) { Add(category); return NullLogger.Instance; }
    public void Dispose() { }

    private ServiceCollection Services(string name, string? connectionString)
    {
        var services = new ServiceCollection();
        // Default always holds "Host=default"; the named entry may hold null, which leaves that
        // key without a connection string.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new[] {
            KeyValuePair.Create("ConnectionStrings:Default", (string?)"Host=default"),
            KeyValuePair.Create($"ConnectionStrings:{name}", connectionString) }).Build());
        services.AddLogging(logging => logging.AddProvider(this));
        return services;
    }

    [Fact]
    public void DefaultSourceIsOneWithTheContainersLoggerFactory()
    {
        using var provider = Services("", null).AddPostgreSqlDatabase().BuildServiceProvider();
        var source = provider.GetRequiredService<DbDataSource>();
        Assert.Contains("Host=default", source.ConnectionString);
        // Resolving twice and getting the same object shows the source is a singleton.
        Assert.Same(source, provider.GetRequiredService<DbDataSource>());
        // An Npgsql category shows the source was built with the container's logger factory.
        Assert.Contains(this, category => category.StartsWith("Npgsql"));
    }

    [Fact]
    public void NamedSourceIsKeyedBesideTheDefault()
    {
        using var provider = Services("Reports", "Host=reports")
            .AddPostgreSqlDatabase().AddPostgreSqlDatabase("Reports").BuildServiceProvider();
        Assert.Contains("Host=default", provider.GetRequiredService<DbDataSource>().ConnectionString);
        Assert.Contains("Host=reports", provider.GetRequiredKeyedService<DbDataSource>("Reports").ConnectionString);
    }

    [Fact]
    public void CallbacksRunOnTheBuilderAfterTheLoggerFactory()
    {
        using var provider = Services("Own", "Host=own")
            .AddPostgreSqlDatabase(null, builder => builder.ConnectionStringBuilder.Database = "built")
            .AddPostgreSqlDatabase((_, builder) => builder.UseLoggerFactory(new LoggerFactory(new[] { this })), "Own")
            .BuildServiceProvider();
        Assert.Contains("Database=built", provider.GetRequiredService<DbDataSource>().ConnectionString);
        // Clearing first means any category recorded next comes from building the "Own" source
        // alone.
        Clear();
        provider.GetRequiredKeyedService<DbDataSource>("Own");
        Assert.NotEmpty(this);
        // A null callback fails while registering, before any provider is built.
        Assert.Throws<ArgumentNullException>(() => Services("", null)
            .AddPostgreSqlDatabase((Action<IServiceProvider, NpgsqlDataSourceBuilder>)null!));
    }

    [Theory]
    [InlineData(null, "must be configured for the PostgreSQL database.")]
    [InlineData(" ", "must be configured for the PostgreSQL database.")]
    [InlineData("not a connection string", "is not a valid PostgreSQL data source configuration.")]
    [InlineData("Database=nohost", "is not a valid PostgreSQL data source configuration.")]
    public void ConfigurationErrorsNameTheKey(string? connectionString, string message)
    {
        // Errors surface only when the keyed source is resolved, not at registration; whitespace
        // counts as missing, and a string without a host is invalid.
        using var provider = Services("Reports", connectionString).AddPostgreSqlDatabase("Reports").BuildServiceProvider();
        var error = Assert.Throws<InvalidOperationException>(() => provider.GetRequiredKeyedService<DbDataSource>("Reports"));
        Assert.Equal($"ConnectionStrings:Reports {message}", error.Message);
    }
}
