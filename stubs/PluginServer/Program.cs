// Стенд сервера плагинов для запуска установщика и проверок без настоящего сервера.
// Ключи доступа и плагины — из catalog.json рядом. Лицензий не выдает.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

var catalog = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))!;

// Пара ключей на каждый плагин (pub.key/pr.key в zip) — на время работы стенда.
var pluginKeys = catalog.Products.ToDictionary(p => p.Id, p => RSA.Create(2048));
// Пара ключей пользователя на каждый ключ доступа; закрытая половина не покидает стенд.
var userKeys = new ConcurrentDictionary<string, RSA>();

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

string? AccessKey(HttpRequest request)
{
    string key = request.Headers["X-Access-Key"].ToString();
    return catalog.AccessKeys.Contains(key) ? key : null;
}

app.MapGet("/api/user/public-key", (HttpRequest request) =>
{
    string? key = AccessKey(request);
    if (key == null) return Results.Unauthorized();
    return Results.Text(userKeys.GetOrAdd(key, _ => RSA.Create(2048)).ToXmlString(false));
});

app.MapGet("/api/products", (HttpRequest request) =>
    AccessKey(request) == null ? Results.Unauthorized() : Results.Json(catalog.Products));

app.MapGet("/api/products/{id:int}/versions", (HttpRequest request, int id) =>
{
    if (AccessKey(request) == null) return Results.Unauthorized();
    Product? product = catalog.Products.FirstOrDefault(p => p.Id == id);
    return product == null ? Results.NotFound() : Results.Json(product.Versions);
});

app.MapGet("/api/versions/{id:int}/file", (HttpRequest request, int id) =>
{
    if (AccessKey(request) == null) return Results.Unauthorized();
    Product? product = catalog.Products.FirstOrDefault(p => p.Versions.Any(v => v.Id == id));
    if (product == null) return Results.NotFound();

    RSA keys = pluginKeys[product.Id];
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
    {
        archive.CreateEntry(product.Name + ".dll"); // пустая заглушка вместо сборки плагина
        using (var writer = new StreamWriter(archive.CreateEntry("pub.key").Open())) writer.Write(keys.ToXmlString(false));
        using (var writer = new StreamWriter(archive.CreateEntry("pr.key").Open())) writer.Write(keys.ToXmlString(true));
    }
    return Results.File(zip.ToArray(), "application/zip", product.Name + ".zip");
});

app.Run();

record ProductVersion(int Id, string DisplayName);
record Product(int Id, string Name, string BundleName, string Description, bool InstalledByDefault, List<ProductVersion> Versions);
record Catalog(List<string> AccessKeys, List<Product> Products);
