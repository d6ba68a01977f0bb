/*
 * Seeds two products into a fresh SQLite file, then drives a ProductRepository through paging,
 * select options, lookup by address, an edit that changes the address, and a soft delete, printing
 * each result. Each step opens a new context through Repository(), so no entity tracked by one
 * step is seen by the next. It ends by reading the activity rows that the calls logged.
 */
using MIROVIA.Core;
using MIROVIA.SQL;
using Microsoft.EntityFrameworkCore;

// The caller's part: an entity, a request, a context and a repository, on a SQLite file.
// Each step opens its own context, as each web request would.
var path = Path.Combine(Path.GetTempPath(), "backend-example.db");
// Removing any earlier file makes EnsureCreated build the schema afresh, so the run always starts
// from the same two rows.
File.Delete(path);
var options = new DbContextOptionsBuilder<ShopContext>().UseSqlite($"Data Source={path}").Options;
using (var context = new ShopContext(options))
{
    context.Database.EnsureCreated();
    // Id and Status are left unset here; the GetPagings print shows the values they hold once
    // saved.
    context.Products.AddRange(new Product { Name = "Áo thun", Url = "ao-thun" }, new Product { Name = "Quần jean", Url = "quan-jean" });
    context.SaveChanges();
}
// Each call builds a new context and repository, as a new web request would.
ProductRepository Repository() => new(new ShopContext(options));

// A new ProductRequest asks for page 1 of size 10, so both seeded rows fit on the one page.
var page = await Repository().GetPagings(new ProductRequest());
Console.WriteLine($"GetPagings: {page.Count} rows: {string.Join(", ", page.Items.Select(d => $"{d.Id} {d.Name} /{d.Url} status {d.Status}"))}");

var selects = await Repository().GetSelects(new ProductRequest());
Console.WriteLine($"GetSelects: {string.Join(", ", selects.Select(d => $"{d.Id}={d.Name}"))}");

var product = await Repository().GetByUrl("ao-thun");
Console.WriteLine($"GetByUrl(ao-thun): {product.Id} {product.Name}");

product.Name = "Áo thun nam";
// The address is given as raw text with accents and spaces; the next print reads the stored Url
// back to show what the update made of it.
product.Url = "Áo Thun Nam";
var updated = await Repository().Updates(product);
Console.WriteLine($"Updates: {(updated.IsSucceeded ? "succeeded" : updated.Message)}; now at /{(await Repository().GetById(product.Id)).Url}");
// The ?. keeps this print from throwing when the former address finds no record.
Console.WriteLine($"GetByUrl(ao-thun), the former address: {(await Repository().GetByUrl("ao-thun"))?.Name}");

// Product is an ITracking record, so the delete is soft: the row stays and GetById still finds it
// with its new Status.
var deleted = await Repository().Deletes(product.Id);
Console.WriteLine($"Deletes: {(deleted.IsSucceeded ? "succeeded" : deleted.Message)}; status now {(await Repository().GetById(product.Id)).Status}");
Console.WriteLine($"GetPagings: {(await Repository().GetPagings(new ProductRequest())).Count} rows left");

// The activity rows are saved on threads after the calls return.
await Task.Delay(1000);
using (var context = new ShopContext(options))
    foreach (var active in context.CM_Actives.OrderBy(d => d.DateCreated))
        Console.WriteLine($"Activity: action {active.Active} on {active.ParentId} {string.Join("; ", active.Details)}");

/// <summary>
/// ITracking&lt;long&gt; gives the status, user and date columns and soft deletes; IUrl gives the
/// address that GetByUrl looks up.
/// </summary>
public class Product : ITracking<long>, IUrl
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
    public int Status { get; set; }
    public long UserCreated { get; set; }
    public long UserUpdated { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
    public long SourceId { get; set; }
}

/// <summary>
/// Page and PageSize default to 1 and 10, so a bare new ProductRequest() reads the first ten rows.
/// </summary>
public class ProductRequest : IRequestBase<long>
{
    public long Id { get; set; }
    public IEnumerable<long> Ids { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 10;
}

public class ShopContext(DbContextOptions options) : NDbContext<ShopContext>(options, new ConfigurationBase())
{
    public DbSet<Product> Products { get; set; }
}

/// <summary>
/// All behaviour is inherited; Product serves as both the stored type and the type validated.
/// </summary>
public class ProductRepository(ShopContext context) : RepositoryUrlPaging<Product, ProductRequest, Product, ShopContext>(context);
