/*
 * The facts a drive certificate states, as they are signed into its verification token: the
 * certificate number and issue time, the drive's identity without its serial, its usage counters
 * and the condition verdict. Absent values stay null and are left out of the token.
 */
namespace DiskGuard.Core.Certificates;

/// <summary>The signed content of one drive certificate.</summary>
public sealed record CertificateFacts
{
    /// <summary>The certificate number, e.g. <c>DG-20260101-ABCD-1234</c>.</summary>
    public required string Number { get; init; }
    public DateTimeOffset Issued { get; init; }
    public required string Model { get; init; }
    public string? Firmware { get; init; }
    public long? CapacityBytes { get; init; }

    /// <summary>The connection as shown on the certificate, e.g. <c>NVMe · PCIe 4.0 x4</c>.</summary>
    public string? Interface { get; init; }
    public ulong? PowerOnHours { get; init; }
    public ulong? PowerCycles { get; init; }
    public UInt128? BytesWritten { get; init; }
    public UInt128? BytesRead { get; init; }
    public int? LifeRemainingPercent { get; init; }

    /// <summary>The 0–100 condition score, null when the status is unknown.</summary>
    public int? Score { get; init; }

    /// <summary>The status key (Good, Watch, Caution, Critical, Unknown).</summary>
    public required string Status { get; init; }

    /// <summary>Whether the certificate carries the certified seal.</summary>
    public bool Certified { get; init; }

    /// <summary>
    /// The serial number hashed with the certificate number (<see cref="CertificateToken.SerialHash"/>),
    /// so a holder of the drive can match it while the certificate does not disclose it.
    /// </summary>
    public string? SerialHash { get; init; }
    public string? AppVersion { get; init; }
}
