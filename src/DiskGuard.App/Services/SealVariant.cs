/*
 * Names the four seal kinds: certified, or inspected under watch, warning or unknown.
 */
namespace DiskGuard.App.Services;

public enum SealVariant { Certified, InspectedWatch, InspectedWarning, InspectedUnknown }
