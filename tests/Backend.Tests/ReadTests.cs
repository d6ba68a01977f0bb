/*
 * Tests the paged repository reads. They page, list, fetch single rows and shape fields, and they
 * fetch select options and projections through ProductView. CheckRequest refuses another tenant
 * unless the user has the "full" role. Inactive rows stay hidden unless a request names them, and
 * the async repository's overridden query keeps only type 1.
 */
namespace Backend.Tests;

public class ReadTests
{
    /// <summary>
    /// An active tenant-1 type-1 product unless overridden.
    /// </summary>
    static Product P(string name, int status = 1, long tenant = 1, int type = 1) => new() { Name = name, Status = status, TenantId = tenant, Type = type };

    /// <summary>
    /// a has every option field set, b is type 2 and c is inactive; ids come back in insert order.
    /// </summary>
    static (Db db, long[] ids) Seed()
    {
        var db = new Db();
        db.Seed(new Product { Name = "a", Code = "A", Description = "da", Skin = 3, Image = new NImage { Url = "a.png" }, Status = 1, TenantId = 1, Type = 1 },
            P("b", type: 2), P("c", status: -2));
        using var context = db.Open();
        return (db, context.Products.OrderBy(d => d.Id).Select(d => d.Id).ToArray());
    }

    [Fact]
    public async Task GetPagings_gives_the_page_rows_and_the_total()
    {
        using var db = new Db();
        db.Seed(P("a"), P("b"), P("c"), P("hidden", status: -2));
        using var context = db.Open();

        // Page 2 of size 2 over the three active rows holds only c; the hidden row is left out of
        // Count.
        var page = await new ProductRepository(context).GetPagings(2, new ProductRequest { PageSize = 2 });

        Assert.Equal(3, page.Count);
        Assert.Equal(2, page.Page);
        Assert.Equal(new[] { "c" }, page.Items.Select(d => d.Name));
    }

    [Fact]
    public async Task GetById_reads_the_row_untracked_tracked_or_projected_and_null_for_unknown_ids()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new ProductRepository(context);

        // The default read is untracked. Passing true tracks the entity, and the generic form
        // projects.
        Assert.Equal("a", (await repository.GetById(ids[0])).Name);
        Assert.Empty(context.ChangeTracker.Entries());
        Assert.Equal("b", (await repository.GetById(ids[1], true)).Name);
        Assert.Single(context.ChangeTracker.Entries());
        Assert.Equal("c", (await repository.GetById<ProductView>(ids[2])).Name);
        // Unknown id 42 and id 0 both give null.
        Assert.Null(await repository.GetById(42));
        Assert.Null(await repository.GetById(0));
        Assert.Null(await repository.GetById<ProductView>(0));
    }

    [Fact]
    public async Task ShapeData_keeps_only_the_named_fields()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new ProductRepository(context);
        var product = await repository.GetById(ids[0]);

        // Field names split on commas, semicolons and spaces and match without regard to case.
        // "id,Id" yields one Id key, and the unknown "nothing" is dropped.
        var shaped = (IDictionary<string, object>)repository.ShapeData(product, "id,Id; name nothing");
        Assert.Equal(new Dictionary<string, object> { ["Id"] = ids[0], ["Name"] = "a" }, shaped);
        // A blank field list keeps every Product property.
        Assert.Equal(typeof(Product).GetProperties().Length, ((IDictionary<string, object>)repository.ShapeData(product, " ")).Count);
        Assert.Equal(new[] { "a", "b" }, repository.ShapeData(new[] { product, await repository.GetById(ids[1]) }, "Name").Select(d => ((IDictionary<string, object>)d)["Name"]));
    }

    [Fact]
    public async Task Paged_reads_filter_by_the_request_and_hide_inactive_rows_unless_named()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new ProductRepository(context);

        Assert.Equal(new[] { "a", "b" }, (await repository.GetLists(new ProductRequest())).Select(d => d.Name));
        var request = new ProductRequest { Ids = new[] { ids[2], ids[0], ids[2] } };
        // Naming c in Ids shows it despite its status. Duplicate ids are removed from request.Ids
        // in place, keeping the first order.
        Assert.Equal(new[] { "a", "c" }, (await repository.GetLists(request)).Select(d => d.Name));
        Assert.Equal(new[] { ids[2], ids[0] }, request.Ids);
        // A single read by Id returns c although it is inactive.
        Assert.Equal("c", (await repository.Gets(new ProductRequest { Id = ids[2] })).Name);
        Assert.Equal("b", (await repository.Gets<ProductView>(new ProductRequest { Id = ids[1] }, Db.User(5, 1))).Name);
        Assert.Equal(new[] { "a" }, (await repository.GetLists<ProductView>(new ProductRequest { Ids = new[] { ids[0] } })).Select(d => d.Name));

        var page = await repository.GetPagings<ProductView>(new ProductRequest { PageSize = 1 });
        Assert.Equal((2, "a"), (page.Count, page.Items.Single().Name));
        request = new ProductRequest { PageSize = 1 };
        // The page argument is written into request.Page.
        Assert.Equal(new[] { "b" }, (await repository.GetPagings(2, request, Db.User(5, 1))).Items.Select(d => d.Name));
        Assert.Equal(2, request.Page);
        Assert.Null(await repository.GetPagings(0, new ProductRequest()));
    }

    [Fact]
    public async Task CheckRequest_refuses_another_tenant_unless_the_user_is_full()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new ProductRepository(context);
        var other = Db.User(6, 2);

        // A tenant-2 user asking for tenant 1 gets empty lists, empty pages or null from every
        // read.
        Assert.Empty((await repository.GetPagings(new ProductRequest { TenantId = 1 }, other)).Items);
        Assert.Empty(await repository.GetLists(new ProductRequest { TenantId = 1 }, other));
        Assert.Null(await repository.Gets(new ProductRequest { Id = ids[0], TenantId = 1 }, other));
        Assert.Null(await repository.GetSelect(new ProductRequest { TenantId = 1 }, other));
        Assert.Empty(await repository.GetSelects<string>(new ProductRequest { TenantId = 1 }, other));
        // With no user, a request naming a tenant also comes back empty.
        Assert.Empty(await repository.GetLists(new ProductRequest { TenantId = 1 }));

        Assert.Equal(2, (await repository.GetPagings(new ProductRequest { TenantId = 1 }, Db.User(6, 2, "full"))).Count);
        var request = new ProductRequest();
        // A request with TenantId 0 is filled with the user's tenant 2 and returns the two active
        // rows.
        Assert.Equal(2, (await repository.GetLists(request, other)).Count);
        Assert.Equal(2, request.TenantId);
        Assert.Equal(2, (await repository.GetLists(new ProductRequest())).Count);
    }

    [Fact]
    public async Task Select_options_carry_the_option_fields_in_either_key_type()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new ProductRepository(context);

        var option = await repository.GetSelect(new ProductRequest { Id = ids[0] });
        // The select option carries Id, Name, Code, Description, Skin and the image URL.
        Assert.Equal((ids[0], "a", "A", "da", 3, "a.png"), (option.Id, option.Name, option.Code, option.Description, option.Skin, option.Image));
        Assert.Equal(new[] { "b" }, (await repository.GetSelects(new ProductRequest { Page = 2, PageSize = 1 })).Select(d => d.Name));
        // The string key form returns the same rows with Id as text.
        Assert.Equal(new[] { ids[0].ToString(), ids[1].ToString() }, (await repository.GetSelects<string>(new ProductRequest(), Db.User(5, 1))).Select(d => d.Id));
        Assert.Equal(ids[1].ToString(), (await repository.GetSelect<string>(new ProductRequest { Id = ids[1] })).Id);
        // GetSelectById on this repository returns inactive c.
        Assert.Equal("c", (await repository.GetSelectById(ids[2], Db.User(5, 1))).Name);
        Assert.Equal(ids[2].ToString(), (await repository.GetSelectById<string>(ids[2])).Id);
        Assert.Null(await repository.GetSelectById(0));
        Assert.Null(await repository.GetSelectById<string>(0));
    }

    [Fact]
    public async Task RepositoryPagingAsync_reads_through_the_overridden_async_query()
    {
        var (db, ids) = Seed();
        using var _ = db;
        using var context = db.Open();
        var repository = new ProductAsyncRepository(context);

        var page = await repository.GetPagings(1, new ProductRequest(), Db.User(5, 1));
        // The override keeps only type 1, so page 1 holds a alone and Gets of type-2 b is null.
        Assert.Equal((1, "a"), (page.Count, page.Items.Single().Name));
        Assert.Equal(new[] { "a" }, (await repository.GetLists<ProductView>(new ProductRequest())).Select(d => d.Name));
        Assert.Null(await repository.Gets(new ProductRequest { Id = ids[1] }));
        Assert.Equal("a", (await repository.GetSelect(new ProductRequest())).Name);
        Assert.Equal(ids[0].ToString(), (await repository.GetSelects<string>(new ProductRequest())).Single().Id);
        // GetSelectById still returns type-2 b, so it does not go through the overridden Query.
        Assert.Equal("b", (await repository.GetSelectById(ids[1])).Name);
        Assert.Empty((await repository.GetPagings(new ProductRequest { TenantId = 1 }, Db.User(6, 2))).Items);
        Assert.Null(await repository.GetSelect(new ProductRequest { TenantId = 1 }, Db.User(6, 2)));
        Assert.Null(await repository.GetPagings(0, new ProductRequest()));
    }
}
