/*
 * Tests the URL repositories. Inserts and updates turn the address into a unique slug, and an
 * update keeps the former address once in CM_Urls, whose ParentId holds the row id as text.
 * GetByUrl finds a row by its current or former address, and the read methods apply the tenant and
 * status rules. Seed stores a at "ao-thun", b at "ao-thun-nam" and inactive c at "gone".
 */
namespace Backend.Tests;

public class UrlTests
{
    static (Db db, long a, long b) Seed()
    {
        var db = new Db();
        db.Seed(new Product { Name = "a", Url = "ao-thun", Status = 1 }, new Product { Name = "b", Url = "ao-thun-nam", Status = 1 }, new Product { Name = "c", Url = "gone", Status = -2 });
        using var context = db.Open();
        var ids = context.Products.OrderBy(d => d.Id).Select(d => d.Id).ToArray();
        return (db, ids[0], ids[1]);
    }

    /// <summary>
    /// A new context and AsNoTracking make each read come from the database.
    /// </summary>
    static Product Stored(Db db, long id)
    {
        using var context = db.Open();
        return context.Products.AsNoTracking().Single(d => d.Id == id);
    }

    static List<(string, string)> FormerUrls(Db db)
    {
        using var context = db.Open();
        return context.CM_Urls.AsEnumerable().Select(d => (d.Url, d.ParentId)).ToList();
    }

    [Fact]
    public async Task Inserts_makes_the_address_a_unique_slug()
    {
        var (db, _, _) = Seed();
        using var _db = db;
        using var context = db.Open();
        var product = new Product { Name = "n", Url = "Áo Thun Nam!" };

        // "Áo Thun Nam!" slugs to "ao-thun-nam", which b holds, so a suffix is added. The insert
        // also writes one activity row.
        Assert.True((await new ProductUrlRepository(context).Inserts(product)).IsSucceeded);

        Assert.StartsWith("ao-thun-nam-", product.Url);
        Assert.Equal(3, db.Open().Products.Count());
        db.Eventually(c => c.CM_Actives.Count(), n => n == 1);
    }

    [Fact]
    public async Task Updates_with_a_new_address_keeps_the_former_one_once()
    {
        var (db, a, b) = Seed();
        using var _db = db;
        using var context = db.Open();
        var repository = new ProductUrlRepository(context);
        var product = Stored(db, a);

        product.Url = "Áo Thun Nam";
        // The new slug clashes with b and gets a suffix. a's former "ao-thun" is kept with
        // ParentId set to a's id, and the activity detail records the change.
        Assert.True((await repository.Updates(product)).IsSucceeded);
        var url = Stored(db, a).Url;
        Assert.StartsWith("ao-thun-nam-", url);
        Assert.Equal(new[] { ("ao-thun", a.ToString()) }, FormerUrls(db));
        Assert.Contains($"Url: ao-thun => {url}", db.Eventually(c => c.CM_Actives.SingleOrDefault(), d => d != null).Details);

        using var context2 = db.Open();
        product = Stored(db, a);
        // Upper case slugs to the same address, so nothing changes and no second former address is
        // kept. A second activity row still appears.
        product.Url = url.ToUpper();
        Assert.True((await new ProductUrlRepository(context2).Updates(product)).IsSucceeded);
        Assert.Equal(url, Stored(db, a).Url);
        Assert.Single(FormerUrls(db));
        db.Eventually(c => c.CM_Actives.Count(), n => n == 2);
    }

    [Fact]
    public async Task UpdateSave_with_the_former_record_keeps_the_former_address()
    {
        var (db, a, b) = Seed();
        using var _db = db;
        using var context = db.Open();
        var repository = new ProductUrlRepository(context);
        var old = Stored(db, b);
        var product = Stored(db, b);

        product.Url = "Ao Thun";
        // Passes the stored record as the former one and 5 as the updating user. "Ao Thun" clashes
        // with a and gets a suffix, and b's "ao-thun-nam" is kept as a former address.
        await repository.UpdateSave(product, old, 5);

        var stored = Stored(db, b);
        Assert.StartsWith("ao-thun-", stored.Url);
        Assert.Equal(5, stored.UserUpdated);
        Assert.Equal(new[] { ("ao-thun-nam", b.ToString()) }, FormerUrls(db));

        using var context2 = db.Open();
        product = Stored(db, b);
        old = Stored(db, b);
        product.Url = product.Url.ToUpper();
        // Again, an address that slugs to the current one adds no former entry.
        await new ProductUrlRepository(context2).UpdateSave(product, old, 5);
        Assert.Equal(stored.Url, Stored(db, b).Url);
        Assert.Single(FormerUrls(db));
    }

    [Fact]
    public async Task GetByUrl_finds_the_current_and_the_former_address()
    {
        var (db, a, b) = Seed();
        using var _db = db;
        // A former address pointing at b.
        db.Seed(new CM_Url { Url = "old-b", ParentId = b.ToString() });
        using var context = db.Open();
        var repository = new ProductUrlRepository(context);

        Assert.Equal(a, (await repository.GetByUrl("ao-thun")).Id);
        Assert.Equal(b, (await repository.GetByUrl("old-b")).Id);
        Assert.Null(await repository.GetByUrl("nobody"));
    }

    [Fact]
    public async Task RepositoryUrlPaging_reads_with_CheckRequest_and_AsStatus()
    {
        var (db, a, b) = Seed();
        using var _db = db;
        using var context = db.Open();
        var repository = new ProductUrlRepository(context);
        var other = Db.User(6, 2);

        var page = await repository.GetPagings(2, new ProductRequest { PageSize = 1 });
        Assert.Equal((2, "b"), (page.Count, page.Items.Single().Name));
        Assert.Equal(new[] { "a", "b" }, (await repository.GetLists(new ProductRequest(), Db.User(5, 0))).Select(d => d.Name));
        // Ids 0 and 42 match nothing; naming inactive c by id returns it.
        Assert.Equal("gone", (await repository.Gets(new ProductRequest { Ids = new[] { 0L, 42L, db.Open().Products.Single(d => d.Status < 0).Id } })).Url);
        Assert.Equal("a", (await repository.GetPagings<ProductView>(new ProductRequest())).Items[0].Name);
        Assert.Equal(2, (await repository.GetLists<ProductView>(new ProductRequest())).Count);
        Assert.Equal("b", (await repository.Gets<ProductView>(new ProductRequest { Id = b })).Name);
        Assert.Equal(new[] { a.ToString(), b.ToString() }, (await repository.GetSelects<string>(new ProductRequest())).Select(d => d.Id));
        Assert.Equal("a", (await repository.GetSelects(new ProductRequest()))[0].Name);
        Assert.Equal(b.ToString(), (await repository.GetSelect<string>(new ProductRequest { Id = b })).Id);
        Assert.Equal("a", (await repository.GetSelect(new ProductRequest())).Name);
        Assert.Equal("b", (await repository.GetSelectById(b)).Name);
        Assert.Equal(a.ToString(), (await repository.GetSelectById<string>(a)).Id);
        Assert.Null(await repository.GetSelectById(0));
        // Unlike ProductRepository, this repository's GetSelectById gives null for an inactive
        // row.
        Assert.Null(await repository.GetSelectById(context.Products.Single(d => d.Status < 0).Id));

        Assert.Empty((await repository.GetPagings(new ProductRequest { TenantId = 1 }, other)).Items);
        Assert.Empty(await repository.GetLists<ProductView>(new ProductRequest { TenantId = 1 }, other));
        Assert.Null(await repository.GetSelect(new ProductRequest { TenantId = 1 }, other));
        Assert.Null(await repository.GetPagings(0, new ProductRequest()));
    }

    [Fact]
    public async Task RepositoryUrlPagingAsync_reads_with_CheckRequest_and_AsStatus()
    {
        var (db, a, b) = Seed();
        using var _db = db;
        using var context = db.Open();
        var repository = new ProductUrlAsyncRepository(context);
        var other = Db.User(6, 2);

        // User 5 with tenant 0 reads normally; page 1 of size 1 holds a and the total is 2.
        var page = await repository.GetPagings(1, new ProductRequest { PageSize = 1 }, Db.User(5, 0));
        Assert.Equal((2, "a"), (page.Count, page.Items.Single().Name));
        Assert.Equal(new[] { "a", "b" }, (await repository.GetLists(new ProductRequest())).Select(d => d.Name));
        Assert.Equal("b", (await repository.Gets(new ProductRequest { Id = b })).Name);
        Assert.Equal("b", (await repository.GetPagings<ProductView>(new ProductRequest())).Items[1].Name);
        Assert.Equal(2, (await repository.GetLists<ProductView>(new ProductRequest())).Count);
        Assert.Equal("a", (await repository.Gets<ProductView>(new ProductRequest())).Name);
        Assert.Equal(new[] { a.ToString(), b.ToString() }, (await repository.GetSelects<string>(new ProductRequest())).Select(d => d.Id));
        Assert.Equal("b", (await repository.GetSelects(new ProductRequest()))[1].Name);
        Assert.Equal(b.ToString(), (await repository.GetSelect<string>(new ProductRequest { Id = b })).Id);
        Assert.Equal("a", (await repository.GetSelect(new ProductRequest())).Name);
        Assert.Equal("b", (await repository.GetSelectById(b)).Name);
        Assert.Equal(a.ToString(), (await repository.GetSelectById<string>(a)).Id);
        Assert.Null(await repository.GetSelectById<string>(0));
        var gone = context.Products.Single(d => d.Status < 0).Id;
        // Here too an inactive row gives null from both GetSelectById forms.
        Assert.Null(await repository.GetSelectById(gone));
        Assert.Null(await repository.GetSelectById<string>(gone));

        Assert.Empty((await repository.GetPagings(new ProductRequest { TenantId = 1 }, other)).Items);
        Assert.Null(await repository.Gets(new ProductRequest { TenantId = 1 }, other));
        Assert.Null(await repository.GetSelect(new ProductRequest { TenantId = 1 }, other));
        Assert.Empty(await repository.GetSelects(new ProductRequest { TenantId = 1 }, other));
        // The "full" role lets a tenant-2 user read tenant 1's two active rows.
        Assert.Equal(2, (await repository.GetLists(new ProductRequest { TenantId = 1 }, Db.User(6, 2, "full"))).Count);
    }
}
