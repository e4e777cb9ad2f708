namespace Valnovik.Common;

/// <summary>What the ADVANCED edition of a product adds: a summary and its features.</summary>
public sealed record AdvancedCatalog(ProductInfo Product, string Summary, params LockedFeature[] Features);
