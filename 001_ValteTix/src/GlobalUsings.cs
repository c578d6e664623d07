global using static ValteTix.Services.HtmlPdf;
global using AppData = ValteTix.Models.EvtetecData;
global using DataStore = ValteTix.Models.EvtetecData;
