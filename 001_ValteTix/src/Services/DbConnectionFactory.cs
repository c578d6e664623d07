/*
 * Opens a SQLite connection to documents.sqlite in the data root and runs the schema script on it
 * before handing it out, so callers can query the five tables straight away. Because every
 * statement is "create table if not exists", running the script on each open leaves existing
 * tables and rows untouched. The same property means a column added to Schema later does not
 * appear in a table that already exists in the file. The caller receives an open connection, owns
 * it and must dispose it.
 */
using Microsoft.Data.Sqlite;

namespace ValteTix.Services;

/// <summary>
/// Lets consumers get a ready connection without knowing the file location or the schema step.
/// </summary>
public interface IDbConnectionFactory
{
    /// <summary>
    /// Resolves to a connection that is already open and has had the schema script run on it.
    /// </summary>
    Task<SqliteConnection> OpenAsync();
}

/// <summary>
/// The database of the DocumentCreate page (documents.sqlite under the data root): sender and
/// number settings per user, the documents with their positions and the document registry. The
/// tables are created when missing.
/// </summary>
public sealed class DbConnectionFactory(AppPaths paths) : IDbConnectionFactory
{
    /// <summary>
    /// Runs as one multi-statement command; document_registry uses the document's id as its own
    /// primary key, so it holds at most one row per business document.
    /// </summary>
    private const string Schema = """
        create table if not exists document_owner_settings (
            user_id text primary key, owner_name text not null, owner_company text, owner_street text, owner_city text,
            owner_zip text, owner_tax_number text, owner_vat_id text, owner_bank_name text, owner_iban text, owner_email text,
            owner_phone text, owner_registration_court text, owner_logo text, default_tax_rate numeric);
        create table if not exists document_number_settings (
            user_id text not null, doc_type text not null, template text not null, counter_format text not null,
            primary key (user_id, doc_type));
        create table if not exists business_documents (
            document_id integer primary key autoincrement, doc_type text not null, doc_number text, client_name text not null,
            client_company text, client_street text, client_city text, client_email text, our_reference text, payment_terms text,
            notes text, subtotal numeric not null, tax_amount numeric not null, total numeric not null, status text not null,
            document_date text not null, owner_snapshot text, created_by_user_id text);
        create table if not exists document_registry (
            document_id integer primary key references business_documents (document_id), doc_number text, doc_type text not null,
            total numeric not null, status text not null, client_name text not null, document_date text not null,
            created_by_user_id text, vat_amount numeric not null, net_amount numeric not null, registry_date text not null);
        create table if not exists business_document_positions (
            position_id integer primary key autoincrement, document_id integer not null references business_documents (document_id),
            position_type text not null, description text not null, quantity numeric not null, unit text,
            unit_price numeric not null, tax_rate numeric not null, pos_order integer not null);
        """;

    public async Task<SqliteConnection> OpenAsync()
    {
        // Building the string through SqliteConnectionStringBuilder quotes the path correctly even
        // when it contains spaces or semicolons.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(paths.DataRootPath, "documents.sqlite") }.ToString());
        await connection.OpenAsync();
        // The schema runs on every open, so a deleted or new database file gets its tables on the
        // next call; await using disposes only the command, not the connection.
        await using var command = new SqliteCommand(Schema, connection);
        await command.ExecuteNonQueryAsync();
        // The connection is returned open, and disposing it is left to the caller.
        return connection;
    }
}
