namespace FenveVex.App;

/// <summary>A geocoding result used to pick weather coordinates by place name.</summary>
public sealed record CityMatch(string Name, string Detail, double Latitude, double Longitude)
{
    /// <summary>Place label with optional detail, e.g. "Salzburg, Austria" or "Paris, ile-de-France, France".</summary>
    public string Display => Detail.Length > 0 ? $"{Name}, {Detail}" : Name;
}
