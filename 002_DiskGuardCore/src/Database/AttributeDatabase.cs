using DiskGuard.Core.Decoding;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Database;

/// <summary>
/// One attribute identifier in the catalog.
/// </summary>
public sealed record AttributeDefinition(
    byte Id,
    string Key,
    RawFormat Format,
    AttributeRole Role);

/// <summary>
/// A vendor profile with its attribute overrides.
/// </summary>
public sealed record VendorProfile(
    string Id,
    string Vendor,
    MediaKind? Media,
    IReadOnlyDictionary<byte, AttributeDefinition> Overrides);

/// <summary>
/// The annotations attached to one attribute.
/// </summary>
public sealed record AttributeText(
    string Name,
    string What,
    string Critical,
    string Action);
