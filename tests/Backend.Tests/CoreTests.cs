/*
 * Tests two behaviours of the repository base through ItemRepository. ValidateModel fills in a
 * model's tenant and code and refuses it on tenant, edit or remove rights or data annotations.
 * Queue runs overlapping tasks one after the other. RefreshToken swaps a cancellation source.
 */
using System.ComponentModel.DataAnnotations;

namespace Backend.Tests;

public class CoreTests
{
    /// <summary>
    /// Implements the tenant, edit/remove and name-code interfaces and carries a Range annotation,
    /// so every check in ValidateModel has something to act on. Both flags start true, so only the
    /// cases that clear one are refused for it.
    /// </summary>
    public class Item : ITenant, IEditRemove, INameCode
    {
        public long TenantId { get; set; }
        public bool IsEdit { get; set; } = true;
        public bool IsRemove { get; set; } = true;
        public string Name { get; set; }
        public string Code { get; set; }
        [Range(0, 10)] public int Count { get; set; }
    }

    class ItemRepository : MIROVIA.Core.RepositoryBase<Product, Item, long>
    {
        /// <summary>
        /// RefreshToken is protected static, so this wrapper exposes it to the test; ref lets it
        /// replace the caller's variable.
        /// </summary>
        public static void Refresh(ref CancellationTokenSource token) => RefreshToken(ref token);
    }

    [Fact]
    public async Task ValidateModel_checks_tenant_rights_code_and_annotations()
    {
        var repository = new ItemRepository();
        // User 5 in tenant 1 with no roles.
        var user = Db.User(5, 1);

        // A null model comes back as a failed result with a message rather than an exception.
        Assert.Equal("File không tồn tại", (await repository.ValidateModel(null, 2, user)).Message);
        var item = new Item { Name = "Áo Thun" };
        // A model with tenant 0 is accepted and takes the user's tenant 1. Its empty Code is built
        // from Name, so "Áo Thun" becomes "AO-THUN", as the next assert checks.
        Assert.True((await repository.ValidateModel(item, 2, user)).IsSucceeded);
        Assert.Equal((1L, "AO-THUN"), (item.TenantId, item.Code));
        // The model's tenant 2 differs from the user's tenant 1 and is refused; the same model
        // passes for a user with the "full" role.
        Assert.Equal("Bạn không có quyền này", (await repository.ValidateModel(new Item { TenantId = 2 }, 1, user)).Message);
        Assert.True((await repository.ValidateModel(new Item { TenantId = 2 }, 1, Db.User(5, 1, "full"))).IsSucceeded);
        // Per these asserts, action 1 is refused when IsEdit is false, and action -2 is refused
        // when IsRemove is false.
        Assert.Equal("Bạn không có quyền này", (await repository.ValidateModel(new Item { IsEdit = false }, 1)).Message);
        Assert.Equal("Bạn không có quyền này", (await repository.ValidateModel(new Item { IsRemove = false }, -2)).Message);
        // IsEdit false does not block action -2, since that action looks at IsRemove.
        Assert.True((await repository.ValidateModel(new Item { IsEdit = false, Code = "kept" }, -2)).IsSucceeded);
        // 11 lies outside Range(0, 10), so the annotation's standard message comes back.
        Assert.Equal("The field Count must be between 0 and 10.", (await repository.ValidateModel(new Item { Count = 11 }, 2)).Message);
    }

    [Fact]
    public async Task Queue_runs_overlapping_calls_one_after_the_other_and_RefreshToken_cancels_the_old_token()
    {
        var repository = new ItemRepository();
        var log = new List<string>();

        // The first task is still in its 200 ms delay when the second is queued. The log order
        // shows that the second starts only after the first has finished.
        var first = repository.Queue(async () => { await Task.Delay(200); log.Add("first done"); return 1; });
        var second = repository.Queue(() => { log.Add("second started"); return Task.FromResult(2); });

        Assert.Equal((1, 2), (await first, await second));
        Assert.Equal(new[] { "first done", "second started" }, log);

        // A queued call that throws passes the exception to its awaiter. The next queued call must
        // still run, and the five-second bound would fail the test if the failure left the queue
        // blocked.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.Queue<int>(() => throw new InvalidOperationException()));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(3, await repository.Queue(() => Task.FromResult(3)));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));

        // The token is taken before the refresh, so it shows that the old source was cancelled
        // while the new one in source is live.
        var source = new CancellationTokenSource();
        var token = source.Token;
        ItemRepository.Refresh(ref source);
        Assert.True(token.IsCancellationRequested);
        Assert.False(source.Token.IsCancellationRequested);
    }
}
