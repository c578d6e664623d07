global using static ValteTix.Services.HtmlPdf;
