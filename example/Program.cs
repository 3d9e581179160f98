using System.Data.Common;
using Ixvidor.Data.PostgreSql;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The first argument, if any, names the database; without one the default is used.
var name = args.FirstOrDefault();
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddPostgreSqlDatabase(name);
using var host = builder.Build();

var source = host.Services.GetRequiredKeyedService<DbDataSource>(name);
await using var command = source.CreateCommand("SELECT current_database()");
Console.WriteLine(await command.ExecuteScalarAsync());
