/*
 * A DbContext base that runs a tracking pass over added and modified entries before each ordinary
 * save. It also offers raw SQL helpers that open their own SqlConnection from ConnectionString
 * instead of going through EF. ExecuteDataSet fills the main query and then, for each relationship
 * name, runs the query rewritten by InsertInto and appends the extra tables. When a paging query
 * is given, it appends that result as the last table. The one-parameter variant fixes the options
 * type to DbContextOptions.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace MIROVIA.SQL;

public abstract class NDbContext<TContext> : NDbContext<TContext, DbContextOptions>, INDbContext where TContext : DbContext
{
    public NDbContext(DbContextOptions options, ConfigurationBase configuration) : base(options, configuration) { }
    protected NDbContext(ConfigurationBase configuration) : base(configuration) { }
}

public abstract class NDbContext<TContext, TContextOptions> : DbContext where TContext : DbContext where TContextOptions : DbContextOptions
{
    /// <summary>
    /// The value depends on the constructor. The options constructor copies
    /// configuration.ConnectionString as it is, while the configuration-only constructors build it
    /// from a prefix, DBName and a braced password.
    /// </summary>
    protected readonly string ConnectionString;
    protected readonly ConfigurationBase Configuration;

    public NDbContext(TContextOptions options, ConfigurationBase configuration) : base(options)
    {
        Configuration = configuration;
        ConnectionString = configuration.ConnectionString;
    }

    /// <summary>
    /// Passes configuration.ConnectionString as the prefix and configuration.Password as the
    /// fallback password.
    /// </summary>
    protected NDbContext(ConfigurationBase configuration) : this(configuration, configuration.ConnectionString, configuration.Password) { }

    public NDbContext(ConfigurationBase configuration, string? connection, string? password) : base()
    {
        Configuration = configuration;
        // The password is taken from configuration.Password first, then the password argument,
        // then a fixed literal. It goes through KeyAddInConnectionString, and the doubled braces
        // emit literal braces around it. For example, prefix "Server=s;Database=" with DBName "Db"
        // gives "Server=s;Database=Db; Password={…}".
        ConnectionString = $"{connection}{Configuration.DBName}; Password={{{Configuration.KeyAddInConnectionString(configuration.Password ?? password ?? "<password>")}}}";
    }

    public DbSet<CM_Active> CM_Actives { get; set; }

    public DbSet<CM_Url> CM_Urls { get; set; }

    /// <summary>
    /// Each added or modified entry goes through TrackingEntity (ids, dates, users, status, time
    /// counts, locale group) before it is saved.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        TrackingEntities();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// EF Core's SaveChangesAsync(CancellationToken) overload calls this one, so ordinary async
    /// saves also get the tracking pass.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken token = default)
    {
        TrackingEntities();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, token);
    }

    /// <summary>
    /// Saves without the TrackingEntity pass.
    /// </summary>
    public Task<int> SaveChangesNoTrackingAsync(CancellationToken token = default) => base.SaveChangesAsync(true, token);

    void TrackingEntities()
    {
        // ToList takes a snapshot of the entries, so the loop walks a fixed list even if
        // TrackingEntity changes what the tracker holds.
        foreach (var item in ChangeTracker.Entries().Where(d => d.State is EntityState.Added or EntityState.Modified).ToList())
            this.TrackingEntity(item);
    }

    public async Task<SqlDataReader> ExecuteDataReader(string query, CancellationToken token = default)
    {
        // The connection is disposed here only when opening or reading fails. Otherwise
        // CommandBehavior.CloseConnection closes it when the caller disposes the returned reader,
        // so the caller must dispose the reader.
        var connection = new SqlConnection(ConnectionString);
        using var command = new SqlCommand(query, connection);
        try
        {
            await connection.OpenAsync(token);
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, token);
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Passes null paging, so no paging table is appended.
    /// </summary>
    public async Task<DataSet> ExecuteDataSet(string query, string[]? rShips = null, CancellationToken token = default) => await ExecuteDataSet(query, null, rShips, token);

    public async Task<DataSet> ExecuteDataSet(string query, string? paging, string[]? rShips = null, CancellationToken token = default)
    {
        using var connection = new SqlConnection(ConnectionString);
        using var command = new SqlCommand(query, connection);
        using var adapter = new SqlDataAdapter(command);

        var dataset = new DataSet();
        // A null list becomes empty, so the relationship loop simply does nothing.
        rShips ??= Array.Empty<string>();

        await connection.OpenAsync(token);
        // Fill names its result tables Table, Table1 and so on, one for each result set the query
        // returns.
        adapter.Fill(dataset);
        await connection.CloseAsync();

        // Relationship queries run only when the first fill returned exactly one table. Each pass
        // returns the main rows again and then its relationship's rows, which are added here as
        // the next tables.
        if (dataset.Tables.Count == 1)
            foreach (var rShip in rShips) 
            {
                // The nested call passes no relationships and no paging, so it never recurses
                // further. Its first table repeats the main rows and is skipped by starting at
                // index 1.
                var tables = (await ExecuteDataSet(query.InsertInto(rShip), token: token)).Tables;
                for (int i = 1; i < tables.Count; i++)
                {
                    // A DataTable can belong to only one DataSet, so each table is copied before
                    // it is added here.
                    var table = tables[i].Copy();
                    // Continues the adapter's naming. For example, with one table already present,
                    // the first added table becomes Table1 and the next becomes Table2.
                    table.TableName = $"Table{dataset.Tables.Count}";
                    dataset.Tables.Add(table);
                }
            }

        if (!string.IsNullOrWhiteSpace(paging))
            dataset.Tables.Add(await ExecuteDataTable($"SELECT * FROM ({paging}) AS a", token));

        return dataset;
    }

    public async Task<DataTable> ExecuteDataTable(string query, CancellationToken token = default)
    {
        using var connection = new SqlConnection(ConnectionString);
        using var command = new SqlCommand(query, connection);
        using var dataAdapter = new SqlDataAdapter(command);
        var table = new DataTable();
        await connection.OpenAsync(token);
        // The table is fully filled before the using declarations dispose the adapter, command and
        // connection on return.
        dataAdapter.Fill(table);
        return table;
    }
}
