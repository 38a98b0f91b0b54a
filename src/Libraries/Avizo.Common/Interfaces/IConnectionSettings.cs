namespace Maps.Avizo.Common.Interfaces
{
    /// <summary>
    /// Where MAPS and Amira-Avizo listen, and the folder both PCs share.
    /// </summary>
    public interface IConnectionSettings
    {
        string AvizoHost { get; set; }
        string AvizoHostSharedPath { get; set; }
        int AvizoPort { get; set; }
        int MapsPort { get; set; }
        string MapsHost { get; set; }
        string MapsHostSharedPath { get; set; }
    }
}
