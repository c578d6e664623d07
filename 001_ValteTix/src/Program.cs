/*
 * Sets up the web host. Every service is registered as a singleton, and the thread culture is set
 * to invariant. Session and cookie sign-in are configured, with /Login for both sign-in and access
 * denied. Two configured addresses are copied into static setting defaults before the pipeline
 * runs. The middleware runs static files, routing, session, authentication and authorization in
 * that order. The root redirects to /Documents, and Razor Pages handle the rest.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using ValteTix.Core;
using ValteTix.Services;
using ValteTix.Services.Storage;

var builder = WebApplication.CreateBuilder(args);

// The forms write numbers in the invariant culture; model binding reads them in the current culture.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

builder.Services.AddSingleton<AppPaths>();
builder.Services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
builder.Services.AddSingleton<JsonDataStorageProvider>();
builder.Services.AddSingleton<SqliteDataStorageProvider>();
builder.Services.AddSingleton<EvtetecStore>();
builder.Services.AddSingleton<EvtetecDataService>();
// Resolves to the same EvtetecStore instance, so both names share one store rather than two.
builder.Services.AddSingleton<IAppRepository>(services => services.GetRequiredService<EvtetecStore>());
builder.Services.AddSingleton<ILegalPolicyService, LegalPolicyService>();
builder.Services.AddSingleton<EmailService>();
builder.Services.AddSingleton<AuditLogService>();
builder.Services.AddSingleton<DatevExportService>();
builder.Services.AddSingleton<GoBDExportService>();
builder.Services.AddSingleton<EInvoiceExportService>();
builder.Services.AddSingleton<AppUpdateService>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IDbConnectionFactory, DbConnectionFactory>();
builder.Services.AddSingleton<IDocumentPdfService, DocumentPdfService>();
builder.Services.AddSingleton<PdfService>();
builder.Services.AddSingleton<TenantConfigService>();
builder.Services.AddSingleton<TimingXmlService>();
builder.Services.AddSingleton<DatabaseInitializer>();
builder.Services.AddSingleton<NativeDatabaseService>();
builder.Services.AddSingleton<LocalFileService>();
builder.Services.AddSingleton<SalesFlowService>();

builder.Services.AddRazorPages();
builder.Services.AddDistributedMemoryCache();
// IsEssential lets the session cookie be set even where a consent policy blocks non-essential
// cookies.
builder.Services.AddSession(options => options.Cookie.IsEssential = true);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/Login";
        // A signed-in user without access is sent to the sign-in page too.
        options.AccessDeniedPath = "/Login";
    });
builder.Services.AddAuthorization();

var app = builder.Build();

// Outside addresses the Settings page fetches from: settings pointing at this machine (stubs/outside).
EvtetecSettings.DefaultGoBob11Url = app.Configuration["LegalTexts:Url"] ?? "";
// A missing configuration key leaves the default empty.
EvtetecSourceRepositorySettings.DefaultRepositoryUrl = app.Configuration["SourceRepository:Url"] ?? "";

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
// Authentication has to run before authorization so that [Authorize] pages see the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
// The root sends users to the document list; without a sign-in, the cookie scheme redirects them
// to /Login from there.
app.MapGet("/", () => Results.Redirect("/Documents"));
app.MapRazorPages();

app.Run();

public partial class Program { }
