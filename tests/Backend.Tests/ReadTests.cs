namespace Backend.Tests;

public class ReadTests
{
    static Product P(string name, int status = 1, long tenant = 0, int type = 1) => new() { Name = name, Status = status, TenantId = tenant, Type = type };

    [Fact]
    public async Task GetPagings_gives_the_page_rows_and_the_total()
    {
        using var db = new Db();
        db.Seed(P("a"), P("b"), P("c"), P("hidden", status: -2));
        using var context = db.Open();

        var page = await new ProductRepository(context).GetPagings(2, new ProductRequest { PageSize = 2 });

        Assert.Equal(3, page.Count);
        Assert.Equal(2, page.Page);
        Assert.Equal(new[] { "c" }, page.Items.Select(d => d.Name));
    }
}
