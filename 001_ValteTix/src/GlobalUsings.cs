global using static ValteTix.Services.HtmlPdf;
global using AppData = ValteTix.Models.EvtetecData;
global using AppRepository = ValteTix.Services.EvtetecStore;
global using ProjectItem = ValteTix.Models.Project;
global using CustomerItem = ValteTix.Models.Customer;
global using ArticleItem = ValteTix.Models.Article;
global using TimeEntryItem = ValteTix.Models.WorkEntry;
global using SmtpService = ValteTix.Services.EmailService;
global using PortalDataStore = ValteTix.Services.EvtetecStore;
