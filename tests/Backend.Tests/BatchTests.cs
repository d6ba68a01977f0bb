/*
 * Tests the batch saves on one SQLite database per test: inserts of language versions,
 * shared-field updates, range inserts and updates, whole-record saves, deletes and list merges.
 * Each test seeds through Db, acts on one context and checks the rows through a new context from
 * db.Open(), so what is asserted is what reached the database. Where activity rows or shared
 * fields are written after the call returns, Eventually is given the state to expect.
 */
namespace Backend.Tests;

public class BatchTests
{
    [Fact]
    public async Task InsertsAsync_saves_every_language_version_with_its_activity_row()
    {
        using var db = new Db();
        using var context = db.Open();
        var repository = new ArticleRepository(context);

        // The two versions go in without Id, LocaleGroupId or Status; the asserts check that the
        // insert fills all three.
        var response = await repository.InsertsAsync(new List<Article> { new() { Language = "vi", Title = "xin chào" }, new() { Language = "en", Title = "hello" } });

        Assert.True(response.IsSucceeded);
        using (var read = db.Open())
            Assert.All(read.Articles.ToList(), d => Assert.True(d.Id > 0 && d.LocaleGroupId > 0 && d.Status == 2));
        // Activity rows are written after InsertsAsync returns, so Eventually is given the count
        // of two to expect.
        var actives = db.Eventually(c => c.CM_Actives.ToList(), d => d.Count == 2);
        // Each article must have one insert entry (Active 2) keyed by its Id as text; both sides
        // are ordered, so the order in which the rows were written does not matter.
        Assert.Equal(db.Open().Articles.AsEnumerable().Select(d => (2, d.Id.ToString())).Order(), actives.Select(d => (d.Active, d.ParentId)).Order());
        Assert.Equal("Data is empty", (await repository.InsertsAsync(new List<Article>())).Message);
        // A null list gives the same failure message as an empty one.
        Assert.Equal("Data is empty", (await repository.InsertsAsync(null)).Message);
    }

    [Fact]
    public async Task UpdatesLocalization_copies_the_shared_fields_to_every_language()
    {
        using var db = new Db();
        // Both versions share LocaleGroupId 1, which makes them versions of one record.
        db.Seed(new Article { Language = "vi", Title = "xin chào", Price = 10, LocaleGroupId = 1 }, new Article { Language = "en", Title = "hello", Price = 10, LocaleGroupId = 1 });
        using var context = db.Open();
        var versions = context.Articles.AsNoTracking().ToList();

        // UpdatesLocalization is not awaited and answers at once, so the stored rows are read
        // through Eventually.
        Assert.True(new ArticleRepository(context).UpdatesLocalization(versions, new Article { Title = "other", Price = 20 }).IsSucceeded);

        var stored = db.Eventually(c => c.Articles.OrderBy(d => d.Id).ToList(), d => d.All(e => e.Price == 20));
        // Price takes the given 20 on both rows while each Title keeps its own text, so only Price
        // is treated as shared.
        Assert.Equal(new[] { (20, "xin chào"), (20, "hello") }, stored.Select(d => (d.Price, d.Title)));
    }

    [Fact]
    public async Task InsertRange_adds_nothing_without_the_licence()
    {
        using var db = new Db();
        using var context = db.Open();
        var repository = new TagRepository(context);

        await repository.InsertRangeSave(new List<Tag> { new() { Name = "a" } }, 5);
        await repository.InsertRange(new List<Tag> { new() { Name = "b" } }, 5);
        // The explicit save shows that InsertRange did not merely leave rows waiting to be saved:
        // none were added at all.
        await context.SaveChangesAsync();

        Assert.Empty(db.Open().Tags);
    }

    [Fact]
    public async Task UpdateRange_writes_every_column_in_pages_with_or_without_the_stamping()
    {
        using var db = new Db();
        // 7501 rows give the update many rows to write in pages, and every one must come back
        // renamed.
        db.Seed(Enumerable.Range(0, 7501).Select(i => new Tag { Name = "t" }).ToArray());
        db.Seed(new Product { Name = "a", Description = "d", UserCreated = 3 }, new Product { Name = "b", UserCreated = 3 });
        using var context = db.Open();
        var repository = new TagRepository(context);
        var tags = context.Tags.AsNoTracking().ToList();
        tags.ForEach(d => d.Name = "u");

        await repository.UpdateRangeSave(tags, 5);
        Assert.Equal(7501, db.Open().Tags.Count(d => d.Name == "u"));

        var products = context.Products.AsNoTracking().OrderBy(d => d.Id).ToList();
        var before = products[0].DateUpdated;
        // Setting Description to null checks that the update writes every column, null included,
        // not only the non-empty ones.
        products.ForEach(d => d.Description = null);
        await new ProductRepository(db.Open()).UpdateRangeSave(products, 5);
        using (var read = db.Open())
        {
            var stored = read.Products.OrderBy(d => d.Id).ToList();
            // Unlike UpdateSave, this path writes the given user into UserCreated as well, so 3
            // becomes 5, while DateUpdated stays as it was.
            Assert.All(stored, d => Assert.Equal((null, 5L, 5L), (d.Description, d.UserCreated, d.UserUpdated)));
            Assert.Equal(before, stored[0].DateUpdated);
        }
        products.ForEach(d => d.Name = "c");
        // With the third argument true the stamping runs, so DateUpdated moves past the earlier
        // value even though the user given is 0.
        await new ProductRepository(db.Open()).UpdateRangeSave(products, 0, true);
        using (var read = db.Open())
            Assert.All(read.Products.ToList(), d => Assert.True(d.Name == "c" && d.DateUpdated > before));
    }

    [Fact]
    public async Task UpdateSave_writes_the_whole_record_and_keeps_its_creator()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", Description = "d", UserCreated = 3 });
        using var context = db.Open();
        var repository = new ProductRepository(context);
        var product = context.Products.AsNoTracking().Single();

        product.Description = null;
        await repository.UpdateSave(product, 5);
        using (var read = db.Open())
            Assert.Equal((null, 3L, 5L), (read.Products.Single().Description, read.Products.Single().UserCreated, read.Products.Single().UserUpdated));

        var old = product.CloneModel();
        // Cloning twice gives separate objects for the old and the new record, so the edit does
        // not change old as well.
        product = old.CloneModel();
        product.Name = "b";
        await new ProductRepository(db.Open()).UpdateSave(product, old, 6);
        using (var read = db.Open())
            Assert.Equal(("b", 6L), (read.Products.Single().Name, read.Products.Single().UserUpdated));
    }

    [Fact]
    public async Task Delete_of_a_list_is_soft_for_tracked_records_and_physical_otherwise()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a" }, new Product { Name = "b" }, new Product { Name = "c" }, new Tag { Name = "t" }, new Tag { Name = "u" });
        using var context = db.Open();
        var products = context.Products.AsNoTracking().OrderBy(d => d.Id).Select(d => d.Id).ToList();
        var tags = context.Tags.AsNoTracking().Select(d => d.Id).ToList();

        // Products are tracked records, so deleting a list only sets Status -2 and UserUpdated to
        // the user given; the single-key form below does the same with user 6.
        await new ProductRepository(context).DeleteSave(products.Take(2).ToList(), 5);
        await new ProductRepository(db.Open()).DeleteSave(products[2], 6);
        var tagRepository = new TagRepository(db.Open());
        // Delete does not save on its own; the rows go only with the SaveChangesAsync that
        // follows.
        tagRepository.Delete(tags, 5);
        await tagRepository.SaveChangesAsync();

        using var read = db.Open();
        Assert.Equal(new[] { (-2, 5L), (-2, 5L), (-2, 6L) }, read.Products.OrderBy(d => d.Id).AsEnumerable().Select(d => (d.Status, d.UserUpdated)));
        // Tags are not tracked records, so their delete removes the rows.
        Assert.Empty(read.Tags);
    }

    [Fact]
    public async Task Updates_merges_an_edited_list_onto_the_stored_one()
    {
        using var db = new Db();
        db.Seed(new Product { Name = "a", Status = 1 }, new Product { Name = "b", Status = 1 });
        using (var context = db.Open())
        {
            var stored = context.Products.OrderBy(d => d.Id).ToList();
            var edited = new List<Product> { new() { Id = stored[0].Id, Name = "a2", Status = 1 }, new() { Name = "new" } };
            // An edited item whose Id matches a stored row is merged onto it; a stored row missing
            // from the list is soft-deleted (b to -2); an item with no Id is inserted with Status
            // 2.
            await context.Updates(edited, stored);
        }
        using (var read = db.Open())
            Assert.Equal(new[] { ("a2", 1), ("b", -2), ("new", 2) }, read.Products.OrderBy(d => d.Id).AsEnumerable().Select(d => (d.Name, d.Status)));

        using (var context = db.Open())
        {
            ICollection<Product> stored = context.Products.Where(d => d.Status > 0).ToHashSet();
            // An empty edited set against every active row soft-deletes them all, here with hash
            // sets as the collections.
            await context.Updates<ShopContext, Product>(new HashSet<Product>(), stored);
        }
        using (var read = db.Open())
            Assert.All(read.Products.ToList(), d => Assert.Equal(-2, d.Status));
    }
}
