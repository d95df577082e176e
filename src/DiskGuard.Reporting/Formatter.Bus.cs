/*
 * The bus half of the Formatter: the localized name of a drive's connection, from the text key
 * Bus_ plus the BusKind member.
 */
using DiskGuard.Core.Models;

namespace DiskGuard.Reporting;

public sealed partial class Formatter
{
    /// <summary>Name of the bus a drive is attached to, e.g. NVMe or USB.</summary>
    public string Bus(BusKind bus) => Text[$"Bus_{bus}"];
}
