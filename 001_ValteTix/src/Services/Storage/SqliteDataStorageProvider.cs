/*
 * Stores the whole application data set (EvtetecData) in one SQLite file and reads it back. Save
 * runs one transaction that empties every table, writes the complete object as JSON into the
 * single app_state row, and also writes per-entity rows with some searchable columns plus each
 * entity's own JSON. Load reads only the app_state JSON, so the per-entity tables feed the row
 * counts and checks in GetStatus, not loading. GetStatus reports file size, row counts, schema
 * version and SQLite's integrity and foreign-key checks, and collects problems as messages instead
 * of throwing. Load, Save and GetStatus each open their own connection through Open and run
 * EnsureSchema before reading or writing tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ValteTix.Models;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace ValteTix.Services.Storage;

public sealed class SqliteDataStorageProvider : IDataStorageProvider
{
    /// <summary>
    /// Written into app_state.schema_version and the storage_meta 'schema_version' row on each
    /// save; GetStatus compares the stored meta value against this number's invariant string, "3".
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    private readonly AppPaths _paths;
    private readonly JsonSerializerOptions _jsonOptions;

    public SqliteDataStorageProvider(AppPaths paths, JsonSerializerOptions jsonOptions)
    {
        _paths = paths;
        _jsonOptions = jsonOptions;
    }

    /// <summary>
    /// Runs once per process before any member is used, so the SQLitePCL native provider is
    /// registered before the first SqliteConnection is opened.
    /// </summary>
    static SqliteDataStorageProvider()
    {
        Batteries_V2.Init();
    }

    public string ProviderKey => "Sqlite";

    public string DisplayName => "SQLite";

    public EvtetecData Load()
    {
        // Resolves the path from a fresh StorageSettings rather than from saved data, so the
        // result depends only on that type's default SqliteDatabasePath and on
        // _paths.DataRootPath.
        var databasePath = ResolveDatabasePath(new StorageSettings());
        // A missing file yields an empty data set without creating the file or its tables.
        if (!File.Exists(databasePath))
        {
            return new EvtetecData();
        }

        using var connection = Open(databasePath);
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select payload_json from app_state where id = 1";
        // app_state holds at most one row (id = 1, enforced by a check constraint), so
        // ExecuteScalar either returns that payload or null when nothing has been saved yet.
        var payload = command.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(payload)
            ? new EvtetecData()
            : JsonSerializer.Deserialize<EvtetecData>(payload, _jsonOptions) ?? new EvtetecData();
    }

    /// <summary>
    /// Unlike the parameterless overload there is no existence check: opening a path with the
    /// provider's default mode creates the file, EnsureSchema adds empty tables, and the missing
    /// payload turns into an empty EvtetecData.
    /// </summary>
    public EvtetecData Load(string databasePath)
    {
        using var connection = Open(databasePath);
        EnsureSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "select payload_json from app_state where id = 1";
        var payload = command.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(payload)
            ? new EvtetecData()
            : JsonSerializer.Deserialize<EvtetecData>(payload, _jsonOptions) ?? new EvtetecData();
    }

    public void Save(EvtetecData data)
    {
        // The target path comes from the data's own Storage settings, so a configured
        // SqliteDatabasePath sends the save to that file.
        Save(data, ResolveDatabasePath(data.Storage));
    }

    public void Save(EvtetecData data, string databasePath)
    {
        // Creates the parent folder so that opening a not-yet-existing database file in a new
        // directory can succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        using var connection = Open(databasePath);
        // EnsureSchema runs on the connection before the transaction starts, so table creation is
        // not part of the rollback if the save fails later.
        EnsureSchema(connection);
        // Every delete and insert below joins this transaction; if anything throws before Commit,
        // disposing the uncommitted transaction rolls it back and the previous contents stay
        // intact.
        using var transaction = connection.BeginTransaction();

        Execute(connection, transaction, "delete from app_state");
        Execute(connection, transaction, "delete from storage_meta");
        Execute(connection, transaction, "delete from customers");
        // article_components must be emptied before articles because component_article_id
        // references articles with on delete restrict; deleting articles first would fail while
        // any component row still points at them.
        Execute(connection, transaction, "delete from article_components");
        Execute(connection, transaction, "delete from articles");
        Execute(connection, transaction, "delete from documents");
        Execute(connection, transaction, "delete from document_items");
        Execute(connection, transaction, "delete from payments");
        Execute(connection, transaction, "delete from templates");
        Execute(connection, transaction, "delete from projects");
        Execute(connection, transaction, "delete from reports");
        Execute(connection, transaction, "delete from batch_runs");
        Execute(connection, transaction, "delete from cashbook");
        Execute(connection, transaction, "delete from audit_log");

        // The full object is serialized once here; Load rebuilds everything from this payload
        // alone, so this row is the authoritative copy of the data.
        var payload = JsonSerializer.Serialize(data, _jsonOptions);
        Execute(connection, transaction, "insert into app_state(id, schema_version, updated_at, payload_json) values(1, $schema, $updated, $payload)",
            ("$schema", CurrentSchemaVersion),
            ("$updated", DateTime.Now.ToString("O", CultureInfo.InvariantCulture)),
            ("$payload", payload));
        Execute(connection, transaction, "insert into storage_meta(key, value) values('schema_version', $value)",
            ("$value", CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture)));
        Execute(connection, transaction, "insert into storage_meta(key, value) values('provider', 'Sqlite')");

        // Rows are inserted parent-first (articles before article_components, documents before
        // document_items) because foreign keys are enforced and checked as each row is inserted.
        foreach (var item in data.Customers)
        {
            Execute(connection, transaction,
                "insert into customers(id, tenant_id, number, name, email, phone, is_archived, payload_json) values($id, $tenant, $number, $name, $email, $phone, $archived, $payload)",
                ("$id", item.Id.ToString()), ("$tenant", item.TenantId?.ToString() ?? ""), ("$number", item.Number), ("$name", item.Name),
                ("$email", item.Email), ("$phone", item.Phone), ("$archived", item.IsArchived ? 1 : 0),
                ("$payload", JsonSerializer.Serialize(item, _jsonOptions)));
        }
        foreach (var item in data.Articles)
        {
            Execute(connection, transaction,
                "insert into articles(id, tenant_id, number, sku, name, category, active, stock, payload_json) values($id, $tenant, $number, $sku, $name, $category, $active, $stock, $payload)",
                ("$id", item.Id.ToString()), ("$tenant", item.TenantId?.ToString() ?? ""), ("$number", item.Number), ("$sku", item.Sku),
                ("$name", item.Name), ("$category", item.Category), ("$active", item.Active ? 1 : 0), ("$stock", item.Stock),
                ("$payload", JsonSerializer.Serialize(item, _jsonOptions)));
        }
        // The schema rejects a component equal to its parent, quantities of zero or less, and
        // duplicate parent/component pairs, so any such item fails the insert and rolls back the
        // whole save.
        foreach (var item in data.ArticleComponents)
        {
            Execute(connection, transaction,
                "insert into article_components(id, parent_article_id, component_article_id, quantity, sort_order, created_at, updated_at, payload_json) values($id, $parent, $component, $quantity, $sort, $created, $updated, $payload)",
                ("$id", item.Id.ToString()), ("$parent", item.ParentArticleId.ToString()), ("$component", item.ComponentArticleId.ToString()),
                ("$quantity", item.Quantity), ("$sort", item.SortOrder),
                ("$created", item.CreatedAt.ToString("O", CultureInfo.InvariantCulture)), ("$updated", item.UpdatedAt.ToString("O", CultureInfo.InvariantCulture)),
                ("$payload", JsonSerializer.Serialize(item, _jsonOptions)));
        }
        foreach (var item in data.Documents)
        {
            Execute(connection, transaction,
                "insert into documents(id, customer_id, tenant_id, employee_id, type, number, status, date, due_date, source_document_id, payload_json) values($id, $customer, $tenant, $employee, $type, $number, $status, $date, $due, $source, $payload)",
                ("$id", item.Id.ToString()), ("$customer", item.CustomerId.ToString()), ("$tenant", item.TenantId?.ToString() ?? ""),
                ("$employee", item.EmployeeId?.ToString() ?? ""), ("$type", item.Type), ("$number", item.Number), ("$status", item.Status),
                ("$date", item.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("$due", item.DueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                ("$source", item.SourceDocumentId?.ToString() ?? ""), ("$payload", JsonSerializer.Serialize(item, _jsonOptions)));
            // Each position gets the enclosing document's id as document_id, since positions are
            // nested in their document rather than holding their own link in this loop.
            foreach (var position in item.Items)
            {
                Execute(connection, transaction,
                    "insert into document_items(id, document_id, article_id, article_number, text, quantity, unit, net_price, vat_rate, payload_json) values($id, $document, $article, $articleNumber, $text, $quantity, $unit, $net, $vat, $payload)",
                    ("$id", position.Id.ToString()), ("$document", item.Id.ToString()), ("$article", position.ArticleId?.ToString() ?? ""),
                    ("$articleNumber", position.ArticleNumber), ("$text", position.Text), ("$quantity", position.Quantity),
                    ("$unit", position.Unit), ("$net", position.NetPrice), ("$vat", position.VatRate),
                    ("$payload", JsonSerializer.Serialize(position, _jsonOptions)));
            }
        }
        foreach (var item in data.Payments)
        {
            Execute(connection, transaction,
                "insert into payments(id, document_id, employee_id, date, amount, currency_code, method, account, payload_json) values($id, $document, $employee, $date, $amount, $currency, $method, $account, $payload)",
                ("$id", item.Id.ToString()), ("$document", item.DocumentId.ToString()), ("$employee", item.EmployeeId?.ToString() ?? ""),
                ("$date", item.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("$amount", item.Amount),
                ("$currency", item.CurrencyCode), ("$method", item.Method), ("$account", item.Account),
                ("$payload", JsonSerializer.Serialize(item, _jsonOptions)));
        }

        // These collections have no searchable columns and are stored only as id plus JSON;
        // duplicate ids within one collection violate the primary key and abort the save.
        InsertPayloadRows(connection, transaction, "templates", data.Templates.Select(x => (x.Id, JsonSerializer.Serialize(x, _jsonOptions))));
        InsertPayloadRows(connection, transaction, "projects", data.Projects.Select(x => (x.Id, JsonSerializer.Serialize(x, _jsonOptions))));
        InsertPayloadRows(connection, transaction, "reports", data.SavedReportQueries.Select(x => (x.Id, JsonSerializer.Serialize(x, _jsonOptions))));
        InsertPayloadRows(connection, transaction, "batch_runs", data.BatchRuns.Select(x => (x.Id, JsonSerializer.Serialize(x, _jsonOptions))));
        InsertPayloadRows(connection, transaction, "cashbook", data.CashBook.Select(x => (x.Id, JsonSerializer.Serialize(x, _jsonOptions))));
        InsertPayloadRows(connection, transaction, "audit_log", data.AuditLog.Select(x => (x.Id, JsonSerializer.Serialize(x, _jsonOptions))));

        // Only after Commit do the emptied tables and new rows become visible together.
        transaction.Commit();
    }

    public StorageStatus GetStatus()
    {
        return GetStatus(ResolveDatabasePath(new StorageSettings()));
    }

    /// <summary>
    /// Problems are gathered in status.Errors rather than thrown, so callers always get a status
    /// object back even for a missing or damaged file.
    /// </summary>
    public StorageStatus GetStatus(string databasePath)
    {
        var status = new StorageStatus
        {
            ActiveProvider = "Sqlite",
            DataPath = databasePath,
            DataRootPath = Path.GetDirectoryName(databasePath) ?? "",
            DataSizeBytes = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0
        };
        if (!File.Exists(databasePath))
        {
            status.Errors.Add("SQLite-Datenbankdatei wurde nicht gefunden.");
            return status;
        }

        try
        {
            using var connection = Open(databasePath);
            // EnsureSchema here may add missing tables to an existing file, so counting never
            // fails on a table that was never created.
            EnsureSchema(connection);
            status.Counts = ReadCounts(connection);
            var schema = ReadMeta(connection, "schema_version");
            // A file without a schema_version meta row gives "", which never equals "3" and is
            // reported as unsupported with an empty version in the message.
            if (schema != CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture))
            {
                status.Errors.Add($"SQLite-Schemaversion {schema} wird nicht unterstützt. Erwartet: {CurrentSchemaVersion}.");
            }

            using var integrity = connection.CreateCommand();
            integrity.CommandText = "pragma integrity_check";
            // integrity_check returns a single "ok" row for a healthy file; otherwise the first
            // returned row describes a problem and is added to the errors.
            var result = integrity.ExecuteScalar()?.ToString() ?? "";
            if (!result.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                status.Errors.Add("SQLite integrity_check: " + result);
            }
            using var foreignKeys = connection.CreateCommand();
            foreignKeys.CommandText = "pragma foreign_key_check";
            // foreign_key_check returns one row per violating reference, so reading even one row
            // is enough to report broken relations.
            using (var reader = foreignKeys.ExecuteReader()) if (reader.Read()) status.Errors.Add("SQLite foreign_key_check meldet fehlerhafte Beziehungen.");
        }
        catch (Exception exception)
        {
            status.Errors.Add(exception.Message);
        }
        return status;
    }

    /// <summary>
    /// Only names source and target; no data is read or compared.
    /// </summary>
    public StorageMigrationPreview PreviewMigrationTo(string targetProvider)
    {
        return new StorageMigrationPreview
        {
            SourceProvider = "Sqlite",
            TargetProvider = targetProvider
        };
    }

    public string ResolveDatabasePath(StorageSettings settings)
    {
        // Whitespace around the setting is trimmed, so a value of only spaces counts as not
        // configured and falls through to the default.
        var configured = settings.SqliteDatabasePath?.Trim();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // Environment variables are expanded first; a relative result is then made absolute
            // against DataRootPath, e.g. "db\x.sqlite" with root "C:\data" gives
            // "C:\data\db\x.sqlite", while an absolute path stays as it is.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured), _paths.DataRootPath);
        }
        return Path.Combine(_paths.DataRootPath, "a4w-data.sqlite");
    }

    /// <summary>
    /// Hashes the raw bytes of the database file and returns 64 lowercase hex characters, or ""
    /// when the file does not exist.
    /// </summary>
    public static string Checksum(string databasePath)
    {
        if (!File.Exists(databasePath))
        {
            return "";
        }
        using var stream = File.OpenRead(databasePath);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    public void CreateBackupCopy(string sourceDatabasePath, string targetDatabasePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetDatabasePath)!);
        // Any existing target file is removed first so the backup starts from an empty database
        // file.
        if (File.Exists(targetDatabasePath))
        {
            File.Delete(targetDatabasePath);
        }
        using var source = Open(sourceDatabasePath);
        using var target = Open(targetDatabasePath);
        // SQLite's online backup API copies the source database into the open target connection
        // page by page.
        source.BackupDatabase(target);
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose.
    /// </summary>
    private static SqliteConnection Open(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            ForeignKeys = true
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // WAL journal mode is stored in the file itself; foreign_keys is set per connection, which
        // is why it is also switched on here alongside the connection-string setting.
        command.CommandText = "pragma journal_mode = wal; pragma synchronous = normal; pragma foreign_keys = on;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Idempotent: every statement uses "if not exists", so running it on each open leaves existing
    /// tables, data and indexes untouched.
    /// </summary>
    private static void EnsureSchema(SqliteConnection connection)
    {
        Execute(connection, null,
            "create table if not exists storage_meta(key text primary key, value text not null)");
        Execute(connection, null,
            "create table if not exists app_state(id integer primary key check(id = 1), schema_version integer not null, updated_at text not null, payload_json text not null)");
        Execute(connection, null,
            "create table if not exists customers(id text primary key, tenant_id text, number integer, name text, email text, phone text, is_archived integer, payload_json text not null)");
        Execute(connection, null,
            "create table if not exists articles(id text primary key, tenant_id text, number text, sku text, name text, category text, active integer, stock real, payload_json text not null)");
        // parent_article_id cascades, so deleting an article removes its own component rows, while
        // component_article_id is restrict, so an article used as a component cannot be deleted
        // while that reference exists.
        Execute(connection, null,
            "create table if not exists article_components(id text primary key, parent_article_id text not null references articles(id) on delete cascade, component_article_id text not null references articles(id) on delete restrict, quantity real not null check(quantity > 0), sort_order integer not null default 0, created_at text not null, updated_at text not null, payload_json text not null, check(parent_article_id <> component_article_id), unique(parent_article_id, component_article_id))");
        Execute(connection, null,
            "create table if not exists documents(id text primary key, customer_id text not null, tenant_id text, employee_id text, type text, number text, status text, date text, due_date text, source_document_id text, payload_json text not null)");
        // Deleting a document cascades to its items through document_id.
        Execute(connection, null,
            "create table if not exists document_items(id text primary key, document_id text not null references documents(id) on delete cascade, article_id text, article_number text, text text, quantity real, unit text, net_price real, vat_rate real, payload_json text not null)");
        Execute(connection, null,
            "create table if not exists payments(id text primary key, document_id text not null, employee_id text, date text, amount real, currency_code text, method text, account text, payload_json text not null)");
        Execute(connection, null, "create table if not exists templates(id text primary key, payload_json text not null)");
        Execute(connection, null, "create table if not exists projects(id text primary key, payload_json text not null)");
        Execute(connection, null, "create table if not exists reports(id text primary key, payload_json text not null)");
        Execute(connection, null, "create table if not exists batch_runs(id text primary key, payload_json text not null)");
        Execute(connection, null, "create table if not exists cashbook(id text primary key, payload_json text not null)");
        Execute(connection, null, "create table if not exists audit_log(id text primary key, payload_json text not null)");
        Execute(connection, null, "create index if not exists ix_customers_name on customers(name)");
        Execute(connection, null, "create index if not exists ix_articles_number_name on articles(number, name)");
        Execute(connection, null, "create index if not exists ix_article_components_parent on article_components(parent_article_id, sort_order)");
        Execute(connection, null, "create index if not exists ix_article_components_component on article_components(component_article_id)");
        Execute(connection, null, "create index if not exists ix_documents_type_number on documents(type, number)");
        Execute(connection, null, "create index if not exists ix_documents_customer on documents(customer_id)");
        Execute(connection, null, "create index if not exists ix_payments_document on payments(document_id)");
    }

    /// <summary>
    /// The table name is put into the SQL text, while id and payload are bound as parameters, so
    /// table must be one of the names created in EnsureSchema.
    /// </summary>
    private static void InsertPayloadRows(SqliteConnection connection, SqliteTransaction transaction, string table, IEnumerable<(Guid Id, string Payload)> rows)
    {
        foreach (var row in rows)
        {
            Execute(connection, transaction, $"insert into {table}(id, payload_json) values($id, $payload)",
                ("$id", row.Id.ToString()), ("$payload", row.Payload));
        }
    }

    /// <summary>
    /// Keys are the display labels used in status output; each maps to one table's row count.
    /// </summary>
    private static Dictionary<string, int> ReadCounts(SqliteConnection connection)
    {
        return new Dictionary<string, int>
        {
            ["Kunden"] = Count(connection, "customers"),
            ["Artikel"] = Count(connection, "articles"),
            ["Artikel-Sets"] = Count(connection, "article_components"),
            ["Belege"] = Count(connection, "documents"),
            ["Belegpositionen"] = Count(connection, "document_items"),
            ["Zahlungen"] = Count(connection, "payments"),
            ["Vorlagen"] = Count(connection, "templates"),
            ["Projekte"] = Count(connection, "projects"),
            ["Berichte"] = Count(connection, "reports"),
            ["Sammelläufe"] = Count(connection, "batch_runs"),
            ["Kassenbuch"] = Count(connection, "cashbook"),
            ["Audit-Protokoll"] = Count(connection, "audit_log")
        };
    }

    private static int Count(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "select count(*) from " + table;
        // count(*) comes back from SQLite as a 64-bit integer and is narrowed to int here.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static string ReadMeta(SqliteConnection connection, string key)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "select value from storage_meta where key = $key";
        command.Parameters.AddWithValue("$key", key);
        // Returns "" when the key has no row, so callers compare strings and never receive null.
        return command.ExecuteScalar()?.ToString() ?? "";
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null transaction runs the statement on its own, as EnsureSchema does; during Save
        // every statement shares the same open transaction.
        command.Transaction = transaction;
        foreach (var parameter in parameters)
        {
            // Null values are sent as DBNull, because the provider expects DBNull rather than null
            // to write SQL NULL.
            command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        }
        command.ExecuteNonQuery();
    }
}
