using PellaRix.Data;
using PellaRix.MultiTenant;
using PellaRix.Platform;
using PellaRix.Reports;

// Ejemplo de las bibliotecas: compara una base maestra con las bases de un patrón LIKE de la misma
// conexión guardada y escribe la documentación de la maestra.
//   dotnet run --project examples/MultiTenantExample -- <conexión> <base maestra> <patrón>
if (args.Length != 3)
{
    Console.Error.WriteLine("Uso: MultiTenantExample <id de conexión> <base maestra> <patrón LIKE de los clientes>");
    return 2;
}

var paths = new AppPaths();
var secrets = FileSecretStore.ForCurrentPlatform(paths);
var connections = new ConnectionRepository(paths, secrets);
var profile = connections.ById(args[0]);
if (profile is null)
{
    Console.Error.WriteLine($"No hay ninguna conexión «{args[0]}» en {paths.DataFolder}.");
    return 2;
}

var factory = new MySqlConnectionFactory(secrets);
var reader = new SchemaReader();
var runner = new MultiTenantRunner(connections, factory, reader);

var tenants = (await runner.ResolvePatternAsync(profile, args[2])).RemoveAll(target => target.Database == args[1]);
var result = await runner.RunAsync(profile, args[1], tenants);
foreach (var tenant in result.SafeResults)
{
    Console.WriteLine($"{tenant.Target.Database}: {tenant.State} · {tenant.Different} distintos, {tenant.OnlyInMaster} solo en la maestra, " +
                      $"{tenant.OnlyInTenant} solo en el cliente {tenant.Error}");
}

await using var session = await factory.OpenAsync(profile, args[1]);
var master = await reader.ReadAsync(session, args[1]);
var saved = await ReportFile.WriteAsync(Path.Combine(paths.DataFolder, "reportes", args[1] + "-documentacion.html"),
    writer => SchemaDocumentationReport.WriteAsync(master, writer));
Console.WriteLine("Documentación de la maestra: " + saved);
return 0;
