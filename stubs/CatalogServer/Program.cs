// Starts the catalog server stand-in: dotnet run --project stubs/CatalogServer -- PORT
var app = await Belnonex.Stubs.CatalogServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"Catalog: {app.Urls.First()}/catalog.json");
await app.WaitForShutdownAsync();
