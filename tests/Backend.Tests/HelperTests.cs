/*
 * Tests the query and object helpers. Most tests seed three products. a has type 1, tenant 1, skin
 * 1, browser x and creator 5. b has type 2, tenant 2, skin 2 and browser y. c has type 2, tenant
 * 2, skin 3, status -2, an empty code and browser x. Results are compared as the names of matching
 * rows in name order, so "ac" means a and c matched.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

public class HelperTests
{
    static Db Seed()
    {
        var db = new Db();
        db.Seed(new Product { Name = "a", Code = "A", Type = 1, TenantId = 1, Skin = 1, Status = 1, UserCreated = 5, BrowserId = "x" },
            new Product { Name = "b", Code = "B", Type = 2, TenantId = 2, Skin = 2, Status = 1, BrowserId = "y" },
            new Product { Name = "c", Code = "", Type = 2, TenantId = 2, Skin = 3, Status = -2, BrowserId = "x" });
        return db;
    }

    /// <summary>
    /// Orders by Name and concatenates, which turns any result set into a short comparable string.
    /// </summary>
    static string Names(IQueryable<Product> query) => string.Concat(query.OrderBy(d => d.Name).Select(d => d.Name));

    [Fact]
    public async Task LinqExtensions_filter_only_when_their_value_is_given()
    {
        using var db = Seed();
        using var context = db.Open();
        var products = context.Products;
        var a = products.AsNoTracking().Single(d => d.Name == "a");

        // A type of 0 and a tenant of -1 leave the query unfiltered; a real value filters on it.
        Assert.Equal(("abc", "bc"), (Names(products.AsType(0)), Names(products.AsType(2))));
        Assert.Equal(("abc", "a"), (Names(products.AsTenant(-1)), Names(products.AsTenant(1))));
        // Keeps rows whose BrowserId equals the given one or whose UserCreated equals the user.
        // User 5 with "y" matches a by creator and b by browser, giving "ab".
        Assert.Equal(("ac", "ac"), (Names(products.Where<Product, long>(0, "x")), Names(products.Where<Product, long>(5, "x"))));
        Assert.Equal("ab", Names(products.Where<Product, long>(5, "y")));
        // The condition applies only when the flag is true or the string is non-empty.
        Assert.Equal(("abc", "a"), (Names(products.Where(false, d => d.Name == "a")), Names(products.Where(true, d => d.Name == "a"))));
        Assert.Equal(("abc", "a"), (Names(products.Where("", d => d.Name == "a")), Names(products.Where("q", d => d.Name == "a"))));

        // By default an empty code never counts as taken. With the third argument false, c's empty
        // code is found, giving true. The id argument excludes that row, so "A" is free for a
        // itself but taken for a new row with id 0.
        Assert.False(await products.AnyCode("", a.Id));
        Assert.True(await products.AnyCode("", a.Id, false));
        Assert.False(await products.AnyCode("A", a.Id));
        Assert.True(await products.AnyCode("A", 0L));

        // Default values (0, null) skip the filter.
        Assert.Equal("abc", Names(products.Where(d => d.Skin, 0)));
        Assert.Equal("abc", Names(products.Where(d => d.Code, (string)null)));
        // Each operator compares Skin with 2 over skins 1, 2 and 3. For example,
        // GreaterThanOrEqual keeps b and c.
        var expected = new[] { (ExpressionType.Equal, "b"), (ExpressionType.GreaterThan, "c"), (ExpressionType.GreaterThanOrEqual, "bc"), (ExpressionType.LessThan, "a"), (ExpressionType.LessThanOrEqual, "ab"), (ExpressionType.NotEqual, "ac") };
        Assert.Equal(expected, expected.Select(e => (e.Item1, Names(products.Where(d => d.Skin, 2, e.Item1)))));

        // Page 2 of size 2 over three rows: Count is the total of 3 and Items holds only c. Page 0
        // returns null.
        var page = await products.OrderBy(d => d.Name).ToListAsync(2, 2);
        Assert.Equal((3, 2, 2, "c"), (page.Count, page.Page, page.PageSize, page.Items.Single().Name));
        Assert.Null(await products.ToListAsync(0, 2));

        var list = Enumerable.Range(0, 50).ToList();
        // With false the order is kept. With true the same 50 items come back reordered; the
        // chance of an unchanged order is one in 50 factorial.
        Assert.Equal(list, list.AsQueryable().OrderRandom(false));
        Assert.Equal(list, list.AsQueryable().OrderRandom(true).Order());
        Assert.NotEqual(list, list.AsQueryable().OrderRandom(true));
    }

    [Fact]
    public void Include_loads_the_navigation_only_when_asked()
    {
        using var db = new Db();
        db.Seed(new Article { Title = "a", Visits = new() { new Visit() } });
        using var context = db.Open();

        // Under AsNoTracking nothing fills Visits unless Include runs, so false leaves the
        // navigation null.
        Assert.Null(context.Articles.AsNoTracking().Include(false, d => d.Visits).Single().Visits);
        Assert.Single(context.Articles.AsNoTracking().Include(true, d => d.Visits).Single().Visits);
    }

    [Fact]
    public async Task StatusExtensions_see_only_active_rows()
    {
        using var db = Seed();
        using var context = db.Open();
        var products = context.Products;
        var c = products.AsNoTracking().Single(d => d.Name == "c");

        // AsStatus hides c's negative status unless the request names it by Id or Ids.
        Assert.Equal("ab", Names(products.AsStatus(new ProductRequest())));
        Assert.Equal("c", Names(products.Where(new ProductRequest { Id = c.Id }).AsStatus(new ProductRequest { Id = c.Id })));
        Assert.Equal("c", Names(products.Where(new ProductRequest { Ids = new[] { c.Id } }).AsStatus(new ProductRequest { Ids = new[] { c.Id } })));
        // AsNoTrackings drops inactive rows and tracks nothing. Wheres adds the same status
        // filter, so type 2 matches only b.
        Assert.Equal("ab", Names(products.AsNoTrackings()));
        Assert.Empty(context.ChangeTracker.Entries());
        Assert.Equal("b", Names(products.Wheres(d => d.Type == 2)));

        // Unlike AnyCode, the empty code of inactive c is not found even with false, because
        // inactive rows are left out.
        Assert.False(await products.AnyCodes("", 0L, CancellationToken.None));
        Assert.True(await products.AnyCodes("B", 0L, CancellationToken.None));
        Assert.False(await products.AnyCodes("B", products.Single(d => d.Name == "b").Id, CancellationToken.None));
        Assert.False(await products.AnyCodes("", 0L, false));
        // AnyAsyncs and FirstOrDefaultAsyncs also skip inactive rows, so c is neither found nor
        // returned.
        Assert.False(await products.AnyAsyncs(d => d.Name == "c"));
        Assert.Equal("a", (await products.OrderBy(d => d.Name).FirstOrDefaultAsyncs()).Name);
        Assert.Null(await products.FirstOrDefaultAsyncs(d => d.Name == "c"));
    }

    [Fact]
    public void SelectExtensions_project_by_name()
    {
        using var db = Seed();
        using var context = db.Open();
        var products = context.Products.Where(d => d.Name == "a");

        // A separator-delimited list of property names builds a Product with only those set; Id
        // stays 0 and Code null.
        var named = ((IQueryable<Product>)products.Select("Name; Skin")).Single();
        Assert.Equal(("a", 1, 0L, null), (named.Name, named.Skin, named.Id, named.Code));
        var view = products.Select<Product, ProductView>().Single();
        Assert.Equal(("a", products.Single().Id), (view.Name, view.Id));
        // Each pair maps a source name to a target name; a missing source leaves Language null.
        // Status 1 shows that same-named properties are still copied alongside the pairs.
        var article = products.Select<Product, Article>(("Name", "Title"), ("Missing", "Language")).Single();
        Assert.Equal(("a", null, 1), (article.Title, article.Language, article.Status));
    }

    [Fact]
    public void ChangeType_converts_to_nullable_targets()
    {
        // Null becomes null for a nullable target; values are converted through the underlying
        // type.
        Assert.Null(((object)null).ChangeType<long?>());
        Assert.Equal(5L, "5".ChangeType<long?>());
        Assert.Equal("7", 7L.ChangeType<string>());
    }

    [Fact]
    public void ObjectCopier_copies_by_name_in_place_or_as_a_deep_copy()
    {
        var product = new Product { Id = 3, Name = "a", Image = new NImage { Url = "i.png" } };

        var view = new ProductView();
        // CloneModel with a target fills that object and returns it.
        Assert.Same(view, product.CloneModel(view));
        Assert.Equal((3L, "a"), (view.Id, view.Name));
        var target = new Product { Name = "old", Skin = 4 };
        // CopyFrom writes the source's matching properties into target and keeps the rest, so Skin
        // stays 4.
        Assert.Same(target, target.CopyFrom(new ProductView { Id = 9, Name = "new" }));
        Assert.Equal((9L, "new", 4), (target.Id, target.Name, target.Skin));
        Assert.Equal("a", product.CloneModel<Product, ProductView>().Name);

        // The parameterless CloneModel is a deep copy: Image is a new instance with the same Url.
        var copy = product.CloneModel();
        Assert.NotSame(product.Image, copy.Image);
        Assert.Equal(("a", "i.png"), (copy.Name, copy.Image.Url));
    }

    [Fact]
    public void CheckBackup_copies_a_record_edited_by_another_user_or_long_ago()
    {
        // Last updated five minutes ago by user 5.
        Product Recent() => new() { Id = 8, Url = "u", Status = 1, UserUpdated = 5, DateUpdated = DateTime.Now.AddMinutes(-5) };

        var same = Recent();
        // The same user's recent edit needs no backup, yet Url is still cleared.
        Assert.False(same.CheckBackup<Product, long>(5));
        Assert.Equal((8L, 1, null), (same.Id, same.Status, same.Url));

        var other = Recent();
        // Another user triggers a backup: the record becomes a copy with Id 0, SourceId 8, Status
        // -99 and no Url.
        Assert.True(other.CheckBackup<Product, long>(6));
        Assert.Equal((0L, 8L, -99, null), (other.Id, other.SourceId, other.Status, other.Url));

        var old = Recent();
        old.DateUpdated = DateTime.Now.AddMinutes(-20);
        // Here the minutes argument is -15, so an edit from 20 minutes ago triggers a backup even
        // for the same user.
        Assert.True(old.CheckBackup<Product, long>(5, -15));
        Assert.Equal((0L, 8L, -99), (old.Id, old.SourceId, old.Status));
    }

    [Fact]
    public void Configurations_store_a_class_as_json_and_make_a_context_per_resolution()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", Image = new NImage { Url = "i.png" } }, new Product { Name = "b" });
        using (var context = db.Open())
        {
            // Reads the stored column directly: JSON text for a set Image, null for none.
            var column = context.Database.SqlQueryRaw<string>("SELECT Image AS Value FROM Products ORDER BY Id").ToList();
            Assert.Equal(new[] { "{\"Url\":\"i.png\"}", null }, column);
            Assert.Equal("i.png", context.Products.Single(d => d.Name == "a").Image.Url);
        }

        var path = Path.Combine(Path.GetTempPath(), $"backend-{Guid.NewGuid():N}.db");
        var services = new ServiceCollection();
        services.AddDbContextFactory<ShopContext>(o => o.UseSqlite($"Data Source={path}"));
        // AddSQLServer registers ShopContext so that each resolution from the provider yields a
        // separate instance.
        services.AddSQLServer<ShopContext>();
        using var provider = services.BuildServiceProvider();
        using var first = provider.GetRequiredService<ShopContext>();
        using var second = provider.GetRequiredService<ShopContext>();
        Assert.NotSame(first, second);
    }

    /// <summary>
    /// Exposes the protected ConnectionString so the test can read what the base built.
    /// </summary>
    class SqlContext : NDbContext<SqlContext, DbContextOptions>
    {
        public SqlContext(ConfigurationBase configuration) : base(configuration) { }
        public SqlContext(ConfigurationBase configuration, string connection, string password) : base(configuration, connection, password) { }
        public string Connection => ConnectionString;
    }

    [Fact]
    public void Raw_sql_builds_its_connection_string_and_relationship_query()
    {
        var configuration = new ConfigurationBase { ConnectionString = "Server=db;Database=", DBName = "shop", Password = "p}w" };
        // The result is ConnectionString + DBName + "; Password={" + password + "}" with each "}"
        // doubled, so "p}w" becomes "{p}}w}".
        Assert.Equal("Server=db;Database=shop; Password={p}}w}", new SqlContext(configuration).Connection);
        // Connection and password passed to the constructor replace the configuration's values.
        Assert.Equal("x;Database=shop; Password={given}", new SqlContext(new ConfigurationBase { DBName = "shop" }, "x;Database=", "given").Connection);
        // Without a password the literal placeholder <password> is used.
        Assert.Equal("Database=shop; Password={<password>}", new SqlContext(new ConfigurationBase { ConnectionString = "Database=", DBName = "shop" }).Connection);

        // InsertInto stores the first query in temp table #a, selects it, then appends the second
        // query, which can read #a.
        Assert.Equal("SELECT * INTO #a FROM (SELECT * FROM Orders) AS a; SELECT * FROM #a; SELECT * FROM Lines WHERE OrderId IN (SELECT Id FROM #a)",
            "SELECT * FROM Orders".InsertInto("SELECT * FROM Lines WHERE OrderId IN (SELECT Id FROM #a)"));
    }
}
