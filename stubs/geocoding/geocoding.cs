// Stand-in for the reverse-geocoding service the trip log calls (setting ReverseGeocoding:BaseUrl).
// GET /reverse?lat=..&lon=.. answers in the service's jsonv2 shape with the nearest place of the small
// table below. Start: dotnet run stubs/geocoding/geocoding.cs -- --urls http://127.0.0.1:5199
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Globalization;

(string Road, string HouseNumber, string Postcode, string City, double Lat, double Lon)[] places =
[
    ("Pariser Platz", "1", "10117", "Berlin", 52.5163, 13.3777),
    ("Rathausmarkt", "1", "20095", "Hamburg", 53.5503, 9.9920),
    ("Domkloster", "4", "50667", "Köln", 50.9413, 6.9583),
    ("Römerberg", "23", "60311", "Frankfurt am Main", 50.1106, 8.6821),
    ("Marienplatz", "1", "80331", "München", 48.1374, 11.5755),
];

var app = WebApplication.Create(args);
app.MapGet("/reverse", (string? lat, string? lon) =>
{
    if (!double.TryParse(lat, CultureInfo.InvariantCulture, out var y) || !double.TryParse(lon, CultureInfo.InvariantCulture, out var x))
        return Results.Json(new { error = "lat and lon are required" }, statusCode: 400);
    var place = places.MinBy(p => Math.Pow(p.Lat - y, 2) + Math.Pow((p.Lon - x) * Math.Cos(y * Math.PI / 180), 2));
    return Results.Json(new
    {
        display_name = $"{place.Road} {place.HouseNumber}, {place.Postcode} {place.City}, Deutschland",
        address = new { road = place.Road, house_number = place.HouseNumber, postcode = place.Postcode, city = place.City, country = "Deutschland" }
    });
});
app.Run();
