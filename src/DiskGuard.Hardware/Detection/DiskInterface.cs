namespace DiskGuard.Hardware.Detection;

/// <summary>
/// A disk device enumerated via SetupAPI.
/// </summary>
public sealed record DiskInterface(
    int DiskNumber,
    string InterfacePath,
    uint DevInst,
    string? InstanceId);
