namespace Valnovik.Common;

/// <summary>Who a VALNOVIK app is: its names, version and where its files live.</summary>
public sealed record ProductInfo(string Name, string DisplayName, string CommandName, string Version,
    string Family, string SettingsFolder, string[] Aliases);
