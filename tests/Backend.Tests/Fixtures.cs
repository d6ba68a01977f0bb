/*
 * Builds the caller's side that the tests drive. Entities opt into library behaviour by
 * implementing its interfaces, and ProductRequest carries paging, ids and tenant. ShopContext runs
 * on SQLite, and there is one small repository per base class. Db gives each test its own database
 * file. Tests seed through Db.Seed, open a separate context for the repository under test, and
 * read results that appear later through Db.Eventually.
 */
using System.ComponentModel.DataAnnotations;

namespace Backend.Tests;

// A caller's side of the library: entities, a request, a context on a SQLite file, repositories.

public class Product : ITracking<long>, IUrl, ITenant, IType, IEditRemove, ICode, IIP
{
    public long Id { get; set; }
    [Required] public string Name { get; set; }
    public string Code { get; set; }
    public string Url { get; set; }
    public string Description { get; set; }
    public int Skin { get; set; }
    /// <summary>
    /// Image is a class, not a column type; ShopContext stores it in one text column through
    /// HasConversions.
    /// </summary>
    public NImage Image { get; set; }
    public long TenantId { get; set; }
    public int Type { get; set; }
    /// <summary>
    /// Both flags default to true, so seeded rows pass the edit and remove checks.
    /// </summary>
    public bool IsEdit { get; set; } = true;
    public bool IsRemove { get; set; } = true;
    public string BrowserId { get; set; }
    /// <summary>
    /// The tests seed 1 for rows that reads show and -2 for rows that the status helpers hide.
    /// </summary>
    public int Status { get; set; }
    public long UserCreated { get; set; }
    public long UserUpdated { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
    /// <summary>
    /// CheckBackup sets this to the Id of the record it was copied from.
    /// </summary>
    public long SourceId { get; set; }
}

/// <summary>
/// Projection target; repository and copy helpers fill it by matching property names with Product.
/// </summary>
public class ProductView : IId
{
    public long Id { get; set; }
    public string Name { get; set; }
}

public class Tag : IId
{
    public long Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Implements IPosition, so SlotRepository reorders slots after updates and deletes.
/// </summary>
public class Slot : IId, ITracking<long>, IPosition<long>
{
    public long Id { get; set; }
    public string Name { get; set; }
    public int Position { get; set; }
    public int Status { get; set; }
    public long UserCreated { get; set; }
    public long UserUpdated { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
    public long SourceId { get; set; }
}

public class Article : ISerialize, ISubSystemKey<long>, ILocalization, ITrackingBase
{
    public long Id { get; set; }
    public string Language { get; set; }
    public string Title { get; set; }
    [Localization] public int Price { get; set; }
    public long LocaleGroupId { get; set; }
    /// <summary>
    /// Navigation used by the Include test; it stays null unless loaded.
    /// </summary>
    public List<Visit> Visits { get; set; }
    public int Status { get; set; }
    public long UserCreated { get; set; }
    public long UserUpdated { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
}

public class Visit : IId, IMinuteCount, IDateRangeCount
{
    public long Id { get; set; }
    public long? ArticleId { get; set; }
    public DateTime DateTime { get; set; }
    public int MinuteCount { get; set; }
    public int HourCount { get; set; }
    public int DayCount { get; set; }
    public int MonthCount { get; set; }
    public DateTime DateStarted { get; set; }
    public DateTime DateEnded { get; set; }
    public int StartedMinuteCount { get; set; }
    public int EndedMinuteCount { get; set; }
}

/// <summary>
/// Page starts at 1 and PageSize at 10. Id and Ids name rows directly. The read tests show that a
/// TenantId of 0 is filled from the user.
/// </summary>
public class ProductRequest : IRequestBase<long>, ITenant
{
    public long Id { get; set; }
    public IEnumerable<long> Ids { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 10;
    public long TenantId { get; set; }
}

public class ShopContext : NDbContext<ShopContext>
{
    /// <summary>
    /// Each context gets a new, empty ConfigurationBase.
    /// </summary>
    public ShopContext(DbContextOptions options) : base(options, new ConfigurationBase()) { }

    public DbSet<Product> Products { get; set; }
    public DbSet<Tag> Tags { get; set; }
    public DbSet<Slot> Slots { get; set; }
    public DbSet<Article> Articles { get; set; }
    public DbSet<Visit> Visits { get; set; }

    /// <summary>
    /// HasConversions makes Image a JSON column, which HelperTests reads raw as {"Url":"i.png"} or
    /// null.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
        => modelBuilder.Entity<Product>().Property(d => d.Image).HasConversions();
}

public class TagRepository(ShopContext context) : Repository<Tag, Tag, ShopContext>(context);

public class ProductRepository(ShopContext context) : RepositoryPaging<Product, ProductRequest, Product, ShopContext>(context);

/// <summary>
/// An async Query override that keeps only Type 1 rows. The tests use it to check which read
/// methods go through the override.
/// </summary>
public class ProductAsyncRepository(ShopContext context) : RepositoryPagingAsync<Product, ProductRequest, Product, ShopContext>(context)
{
    // A caller's async Query: only the rows of type 1.
    protected override async Task<IQueryable<Product>> Query(ProductRequest request, ClaimsPrincipal user = null, CancellationToken token = default)
        => (await base.Query(request, user, token)).AsType(1);
}

public class ProductUrlRepository(ShopContext context) : RepositoryUrlPaging<Product, ProductRequest, Product, ShopContext>(context);

public class ProductUrlAsyncRepository(ShopContext context) : RepositoryUrlPagingAsync<Product, ProductRequest, Product, ShopContext>(context);

public class SlotRepository(ShopContext context) : Repository<Slot, Slot, ShopContext>(context)
{
    /// <summary>
    /// Loads the active slots' positions and hands them to UpdatePosition, which moves the row with
    /// that id and renumbers the rest.
    /// </summary>
    protected override async Task ProcessPosition(long id, bool isDown = true, CancellationToken token = default)
        => UpdatePosition(id, await context.Slots.ToPositionLists(token), isDown);
}

public class ArticleRepository(ShopContext context) : Localization<Article, Article, ShopContext>(context);

/// <summary>
/// A SQLite file in the temp folder, created for one test and deleted after it.
/// </summary>
public sealed class Db : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives every test its own file, so tests running in parallel never
    /// share data.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():N}.db");

    public Db()
    {
        using var context = Open();
        // Builds the schema from the model on the empty file; each opened context then finds the
        // tables.
        context.Database.EnsureCreated();
    }

    /// <summary>
    /// Pooling is off, so no pooled SQLite connection keeps the file open when Dispose deletes it.
    /// Every call returns a new context that the caller must dispose.
    /// </summary>
    public ShopContext Open() => new(new DbContextOptionsBuilder<ShopContext>().UseSqlite($"Data Source={path};Pooling=False").Options);

    /// <summary>
    /// Adds rows through a context of its own.
    /// </summary>
    public void Seed(params object[] rows)
    {
        // A separate context keeps the seeded entities out of the change tracker of the context
        // under test.
        using var context = Open();
        context.AddRange(rows);
        context.SaveChanges();
    }

    /// <summary>
    /// Reads through a new context until check holds, for at most ten seconds.
    /// </summary>
    public T Eventually<T>(Func<ShopContext, T> read, Func<T, bool> check)
    {
        // Once the deadline passes, the last value read is returned even if the check fails, so
        // the test's own assert reports what was found.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // A fresh context on each pass means no entity tracked by an earlier pass hides newer
            // rows.
            using var context = Open();
            var value = read(context);
            if (check(value) || DateTime.UtcNow > end) return value;
            Thread.Sleep(50);
        }
    }

    public void Dispose() => File.Delete(path);

    /// <summary>
    /// The identity carries NameIdentifier = id, the tenant claim and one Role claim per role.
    /// Setting the authentication type "test" makes it an authenticated identity.
    /// </summary>
    public static ClaimsPrincipal User(long id, long tenantId, params string[] roles)
        => new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, id.ToString()), new Claim(ClaimsExtensions.TenantIdClaim, tenantId.ToString()) }
            .Concat(roles.Select(r => new Claim(ClaimTypes.Role, r))), "test"));
}
