using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using ValteTix.Services;
using ValteTix.Services.Storage;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<AppPaths>();
builder.Services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
builder.Services.AddSingleton<JsonDataStorageProvider>();
builder.Services.AddSingleton<SqliteDataStorageProvider>();
builder.Services.AddSingleton<EvtetecStore>();
builder.Services.AddSingleton<EmailService>();
builder.Services.AddSingleton<AuditLogService>();
builder.Services.AddSingleton<DatevExportService>();
builder.Services.AddSingleton<GoBDExportService>();
builder.Services.AddSingleton<EInvoiceExportService>();
builder.Services.AddSingleton<AppUpdateService>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddSingleton<PdfService>();
builder.Services.AddSingleton<TenantConfigService>();
builder.Services.AddSingleton<TimingXmlService>();

builder.Services.AddRazorPages();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession(options => options.Cookie.IsEssential = true);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/Login";
        options.AccessDeniedPath = "/Login";
    });
builder.Services.AddAuthorization();

var app = builder.Build();

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.MapGet("/", () => Results.Redirect("/Login"));
app.MapRazorPages();

app.Run();

public partial class Program { }
