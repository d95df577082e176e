/*
 * Grades one drive's self-monitoring report into display rows and a DriveMetrics record, then
 * reduces the rows to one health status. Analyze picks exactly one backend (NVMe first, then ATA,
 * then the Windows counters) and hands it to a matching analyzer. Each analyzer builds its rows
 * and its metrics in the same pass, so both come from the same decoded values. ATA rows are
 * resolved and decoded through the attribute database and RawValueDecoder, while NVMe and WMI rows
 * are numbered by local Add helpers. AssessTemperature is shared by all three, and only NVMe
 * supplies drive-reported limits to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DiskGuard.Core.Database;
using DiskGuard.Core.Decoding;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;

namespace DiskGuard.Core.Assessment;

/// <summary>
/// The assessment step: turns a <see cref="SmartReport"/> into rows with severities,
/// drive metrics and an overall status.
///
/// Three backends are treated differently on purpose:
///  - ATA attributes go through the vendor database and get per-attribute judgement;
///  - NVMe always yields the same named fields, graded by the health-log limits;
///  - the Windows Storage counters get only a few simple checks.
/// </summary>
public static class SmartAnalyzer
{
    /// <summary>
    /// A null report gives empty rows, empty metrics and Unknown, as does a report with none of the
    /// three backends. Only the ATA path passes a vendor profile back in the result.
    /// </summary>
    public static SmartAnalysis Analyze(SmartReport report, string? model, MediaKind media, AttributeDatabase db)
    {
        if (report == null)
        {
            return new SmartAnalysis(System.Array.Empty<SmartRow>(), new DriveMetrics(), HealthStatus.Unknown, null);
        }
        var identity = report.Identity;

        // An unknown drive class is inferred from the rotation rate when the identity has one.
        if (media == MediaKind.Unknown && identity?.RotationRate is int rot)
        {
            // A rotation rate of exactly 1 means solid state, and any other value, including 0, is
            // taken as a spinning disk. The inferred media is used later by the ATA and WMI
            // temperature ladders.
            media = rot == 1 ? MediaKind.Ssd : MediaKind.Hdd;
        }

        // The order of these checks decides the backend, so a report that carries both NVMe and
        // ATA data is graded only as NVMe.
        var nvme = report.Nvme;
        if (nvme != null)
        {
            var (nvmeRows, nvmeMetrics) = AnalyzeNvme(nvme, identity);
            return new SmartAnalysis(nvmeRows, nvmeMetrics, Aggregate(nvmeRows), null);
        }
        var ata = report.Ata;
        if (ata != null)
        {
            // The model passed in wins over the one in the identity, and the profile found here
            // decides how every attribute id is resolved below.
            var profile = db.FindProfile(model ?? identity?.Model, media);
            var (ataRows, ataMetrics) = AnalyzeAta(ata, media, profile, db);
            return new SmartAnalysis(ataRows, ataMetrics, Aggregate(ataRows), profile);
        }
        var wmi = report.Wmi;
        if (wmi != null)
        {
            var (wmiRows, wmiMetrics) = AnalyzeWmi(wmi, media);
            var status = wmiRows.Count == 0 ? HealthStatus.Unknown : Aggregate(wmiRows);
            return new SmartAnalysis(wmiRows, wmiMetrics, status, null);
        }
        return new SmartAnalysis(System.Array.Empty<SmartRow>(), new DriveMetrics(), HealthStatus.Unknown, null);
    }

    /// <summary>Worst severity present decides the combined bar.</summary>
    public static HealthStatus Aggregate(IEnumerable<SmartRow> rows)
    {
        // Starting at Ok means Info rows never raise the result, so Ok and Info both end as Good.
        // The greater-than comparison relies on Severity values rising with badness.
        var worst = Severity.Ok;
        var any = false;
        foreach (var r in rows)
        {
            any = true;
            if (r.Severity > worst)
            {
                worst = r.Severity;
            }
        }
        // An empty sequence gives Unknown rather than Good, even though worst is still Ok at this
        // point.
        if (!any)
        {
            return HealthStatus.Unknown;
        }
        return worst switch
        {
            Severity.Critical => HealthStatus.Critical,
            Severity.Caution => HealthStatus.Caution,
            Severity.Watch => HealthStatus.Watch,
            _ => HealthStatus.Good,
        };
    }

    // ------------------------------------------------------------------- ATA

    private static (List<SmartRow> Rows, DriveMetrics Metrics) AnalyzeAta(
        IReadOnlyList<AtaSmartAttribute> attributes, MediaKind media, VendorProfile? profile, AttributeDatabase db)
    {
        // Every attribute gets a row, and a few recognised roles also feed the metrics. Each
        // metric is nullable so that an absent attribute leaves it unset rather than zero.
        var rows = new List<SmartRow>();
        ulong? powerOnHours = null, powerCycles = null, loadCycles = null;
        int? temperature = null, temperature2 = null;
        int? life = null;
        UInt128? hostWrites = null, hostReads = null;

        // Sorting by id fixes the row order and, through the ??= assignments below, makes the
        // lowest id win when two attributes share a role.
        foreach (var a in attributes.OrderBy(a => a.Id))
        {
            // The profile may override the generic definition for this id, and the definition's
            // format controls how the raw bytes are decoded.
            var def = db.Resolve(a.Id, profile);
            var decoded = RawValueDecoder.Decode(a, def.Format);
            var (severity, reason) = AssessAta(a, def, decoded, media);

            rows.Add(new SmartRow
            {
                // The attribute id, in hexadecimal with a leading zero.
                Id = a.Id.ToString("X2"),
                SortOrder = a.Id,
                TextKey = def.Key,
                Current = a.Current,
                Worst = a.Worst,
                Threshold = a.Threshold,
                Raw = a.Raw48,
                RawByteWidth = 6,
                Decoded = decoded,
                Severity = severity,
                Reason = reason,
                IsPrefailure = a.IsPrefailure,
            });

            // Each case has a guard, and a failed guard falls out of the switch without recording
            // anything. For example, a temperature role whose decoded reading is 0 leaves
            // temperature unset so that a later attribute can fill it.
            switch (def.Role)
            {
                case AttributeRole.PowerOnHours when decoded.Kind == DecodedKind.Hours:
                    powerOnHours ??= (ulong)decoded.Number;
                    break;
                case AttributeRole.PowerCycles:
                    powerCycles ??= a.Raw48;
                    break;
                case AttributeRole.Temperature when decoded.TemperatureCelsius is int t and > 0:
                    temperature ??= t;
                    break;
                case AttributeRole.TemperatureSecondary when decoded.TemperatureCelsius is int t2 and > 0:
                    temperature2 ??= t2;
                    break;
                case AttributeRole.HostWrites when decoded.Kind == DecodedKind.Bytes:
                    hostWrites ??= decoded.Bytes;
                    break;
                case AttributeRole.HostReads when decoded.Kind == DecodedKind.Bytes:
                    hostReads ??= decoded.Bytes;
                    break;
                // A Current above 100 is not read as a percentage, so it never becomes the life
                // figure.
                case AttributeRole.Life when a.Current <= 100:
                    life ??= a.Current;
                    break;
            }
            // The load cycle count is matched by key rather than by role, so it is recorded
            // independently of the role switch above.
            if (def.Key == "load_cycle_count")
            {
                loadCycles ??= a.Raw48;
            }
        }

        // The secondary temperature is used only when no primary reading was found.
        var metrics = new DriveMetrics
        {
            PowerOnHours = powerOnHours,
            PowerCycles = powerCycles,
            TemperatureCelsius = temperature ?? temperature2,
            HostBytesRead = hostReads,
            HostBytesWritten = hostWrites,
            LifeRemainingPercent = life,
            LoadCycles = loadCycles,
        };
        return (rows, metrics);
    }

    /// <summary>
    /// Checks run in a fixed precedence: firmware threshold, then counter keys, then temperature,
    /// then life, and the first match returns. A matching key with a zero count falls through to
    /// the later checks.
    /// </summary>
    private static (Severity, AssessmentReason) AssessAta(
        AtaSmartAttribute a, AttributeDefinition def, DecodedValue decoded, MediaKind media)
    {
        // The attribute's own threshold is the strongest statement available. Current at
        // or below it is what the firmware itself calls an imminent failure.
        if (a.Threshold is byte thr && thr > 0 && a.Current <= thr)
        {
            return (Severity.Critical, AssessmentReason.BelowThreshold);
        }

        // The counter checks below compare only this decoded count, not the whole raw value.
        var count = decoded.SignificantCount;
        switch (def.Key)
        {
            // Pending, offline-uncorrectable and end-to-end errors rank above the remapping
            // counters, which get only Watch.
            case "current_pending_sectors":
            case "offline_uncorrectable":
            case "end_to_end_error":
                if (count > 0)
                {
                    return (Severity.Caution, AssessmentReason.CountAboveZero);
                }
                break;
            case "reallocated_nand_blocks":
            case "spin_retry_count":
            case "reallocated_sectors":
            case "reported_uncorrectable":
                if (count > 0)
                {
                    return (Severity.Watch, AssessmentReason.CountAboveZero);
                }
                break;
            case "udma_crc_error_count":
                // CRC errors are almost always a cable or dock one. Never worse than Info.
                if (count > 0)
                {
                    return (Severity.Info, AssessmentReason.CableOrAdapter);
                }
                break;
        }

        // The temperature role is graded by the class ladder alone, because ATA attributes carry
        // no drive limits here.
        if (def.Role == AttributeRole.Temperature && decoded.TemperatureCelsius is int celsius)
        {
            return AssessTemperature(celsius, media);
        }
        // Worked example: Current 8 gives Caution, 15 gives Watch, and 25 gives Ok. Values above
        // 100 skip this check entirely.
        if (def.Role == AttributeRole.Life && a.Current <= 100)
        {
            if (a.Current <= 10)
            {
                return (Severity.Caution, AssessmentReason.LifeLow);
            }
            if (a.Current <= 20)
            {
                return (Severity.Watch, AssessmentReason.LifeLow);
            }
        }
        return (Severity.Ok, AssessmentReason.None);
    }

    /// <summary>
    /// The drive's own warning and critical limits decide when they are known; otherwise
    /// a ladder that is deliberately drive-class specific.
    /// </summary>
    private static (Severity, AssessmentReason) AssessTemperature(
        int celsius, MediaKind media, int? warningC = null, int? criticalC = null)
    {
        // The critical limit is checked first and independently, so a drive with only a critical
        // limit still falls through to the class ladder below it.
        if (criticalC is int crit && celsius >= crit)
        {
            return (Severity.Critical, AssessmentReason.TemperatureCritical);
        }
        // With a warning limit of 70: 75 gives Caution, 62 gives Watch (at or above 60), and 59
        // gives Ok. The class ladder is then never consulted.
        if (warningC is int warn)
        {
            if (celsius >= warn)
            {
                return (Severity.Caution, AssessmentReason.TemperatureHigh);
            }
            if (celsius >= warn - 10)
            {
                return (Severity.Watch, AssessmentReason.TemperatureElevated);
            }
            return (Severity.Ok, AssessmentReason.None);
        }
        int marginal, hazardous;
        // Only Hdd gets the lower ladder, so Ssd and Unknown both use 70 and 80. For example, 55
        // °C is Watch on a spinning disk and Ok on anything else.
        if (media == MediaKind.Hdd)
        {
            marginal = 50;
            hazardous = 58;
        }
        else
        {
            marginal = 70;
            hazardous = 80;
        }
        if (celsius >= hazardous)
        {
            return (Severity.Caution, AssessmentReason.TemperatureHigh);
        }
        if (celsius >= marginal)
        {
            return (Severity.Watch, AssessmentReason.TemperatureElevated);
        }
        return (Severity.Ok, AssessmentReason.None);
    }

    // ------------------------------------------------------------------ NVMe

    private static (List<SmartRow> Rows, DriveMetrics Metrics) AnalyzeNvme(NvmeHealthLog n, DriveIdentity? identity)
    {
        // Rows come out in a fixed order, one per health-log field. Their ids are simply their
        // position in that order.
        var rows = new List<SmartRow>();
        int order = 0;
        // The drive's Kelvin limits, when present, are converted once here and used both for
        // grading the composite temperature and in the metrics.
        var warnCelsius = identity?.WarningTemperatureKelvin is int warnKelvin ? RawValueDecoder.KelvinToCelsius(warnKelvin) : null;
        var critCelsius = identity?.CriticalTemperatureKelvin is int critKelvin ? RawValueDecoder.KelvinToCelsius(critKelvin) : null;

        // Each call increments order before formatting, so rows are numbered 01, 02 and so on in
        // call order. The tenth row therefore shows as 0A.
        void Add(string key, UInt128 raw, int width, DecodedValue decoded,
            Severity severity = Severity.Ok, AssessmentReason reason = AssessmentReason.None, string? arg = null)
        {
            rows.Add(new SmartRow
            {
                // A running number, in hexadecimal like the ATA ids.
                Id = (++order).ToString("X2"),
                SortOrder = order,
                TextKey = key,
                TextArgument = arg,
                Raw = raw,
                RawByteWidth = width,
                Decoded = decoded,
                Severity = severity,
                Reason = reason,
            });
        }

        // The one bitmask worth naming bit by bit.
        var warning = (byte)n.CriticalWarning;
        // Any set bit in the warning byte makes this row Critical, whichever bit it is.
        Add("nvme_critical_warning", warning, 1,
            new DecodedValue { Kind = DecodedKind.Flags, Number = warning },
            warning != 0 ? Severity.Critical : Severity.Ok,
            warning != 0 ? AssessmentReason.CriticalWarningSet : AssessmentReason.None);

        // If the composite temperature cannot be converted, it is graded Ok and shown as vendor
        // specific rather than as a temperature.
        var composite = RawValueDecoder.KelvinToCelsius(n.CompositeTemperatureKelvin);
        var (tempSeverity, tempReason) = composite is int tc
            ? AssessTemperature(tc, MediaKind.Ssd, warnCelsius, critCelsius)
            : (Severity.Ok, AssessmentReason.None);
        Add("nvme_composite_temperature", n.CompositeTemperatureKelvin, 2,
            composite is int tcc ? DecodedValue.TemperatureOf(tcc) : new DecodedValue { Kind = DecodedKind.VendorSpecific, Note = DecodeNote.None },
            tempSeverity, tempReason);

        // A zero threshold disables the check. With spare 5 and threshold 10 the row is Critical,
        // and with spare 10 and threshold 10 it is Ok, because the comparison is strictly below.
        var spareLow = n.AvailableSpareThreshold > 0 && n.AvailableSpare < n.AvailableSpareThreshold;
        Add("nvme_available_spare", n.AvailableSpare, 1, DecodedValue.PercentOf(n.AvailableSpare),
            spareLow ? Severity.Critical : Severity.Ok,
            spareLow ? AssessmentReason.BelowThreshold : AssessmentReason.None);
        Add("nvme_available_spare_threshold", n.AvailableSpareThreshold, 1,
            DecodedValue.PercentOf(n.AvailableSpareThreshold));

        // Percentage used may pass 100; the rated endurance is used up from there on.
        var (usedSeverity, usedReason) = n.PercentageUsed switch
        {
            >= 100 => (Severity.Caution, AssessmentReason.LifeExhausted),
            >= 90 => (Severity.Watch, AssessmentReason.LifeLow),
            _ => (Severity.Ok, AssessmentReason.None),
        };
        // Worked example: 95 gives Watch, and 100 or more gives Caution with the exhausted reason.
        Add("nvme_percentage_used", n.PercentageUsed, 1, DecodedValue.PercentOf(n.PercentageUsed), usedSeverity, usedReason);
        // Data unit counts are converted to bytes by ByteSize, and the same conversion feeds
        // HostBytesRead and HostBytesWritten in the metrics.
        Add("nvme_data_units_read", n.DataUnitsRead, 16, DecodedValue.BytesOf(ByteSize.FromNvmeDataUnits(n.DataUnitsRead)));
        Add("nvme_data_units_written", n.DataUnitsWritten, 16, DecodedValue.BytesOf(ByteSize.FromNvmeDataUnits(n.DataUnitsWritten)));
        Add("nvme_host_read_commands", n.HostReadCommands, 16, DecodedValue.CountOf(n.HostReadCommands));
        Add("nvme_host_write_commands", n.HostWriteCommands, 16, DecodedValue.CountOf(n.HostWriteCommands));
        Add("nvme_controller_busy_time", n.ControllerBusyTimeMinutes, 16, DecodedValue.MinutesOf(n.ControllerBusyTimeMinutes));
        Add("nvme_power_cycles", n.PowerCycles, 16, DecodedValue.CountOf(n.PowerCycles));
        Add("nvme_power_on_hours", n.PowerOnHours, 16, DecodedValue.HoursOf(n.PowerOnHours));
        Add("nvme_unsafe_shutdowns", n.UnsafeShutdowns, 16, DecodedValue.CountOf(n.UnsafeShutdowns),
            n.UnsafeShutdowns > 0 ? Severity.Info : Severity.Ok,
            n.UnsafeShutdowns > 0 ? AssessmentReason.CountAboveZero : AssessmentReason.None);
        // Any media error at all raises Caution, while unsafe shutdowns and error log entries only
        // reach Info.
        Add("nvme_media_errors", n.MediaErrors, 16, DecodedValue.CountOf(n.MediaErrors),
            n.MediaErrors > 0 ? Severity.Caution : Severity.Ok,
            n.MediaErrors > 0 ? AssessmentReason.CountAboveZero : AssessmentReason.None);
        Add("nvme_error_log_entries", n.ErrorLogEntries, 16, DecodedValue.CountOf(n.ErrorLogEntries),
            n.ErrorLogEntries > 0 ? Severity.Info : Severity.Ok,
            n.ErrorLogEntries > 0 ? AssessmentReason.CountAboveZero : AssessmentReason.None);
        Add("nvme_warning_temp_time", n.WarningTemperatureTimeMinutes, 4, DecodedValue.MinutesOf(n.WarningTemperatureTimeMinutes),
            n.WarningTemperatureTimeMinutes > 0 ? Severity.Info : Severity.Ok,
            n.WarningTemperatureTimeMinutes > 0 ? AssessmentReason.TimeAboveWarningTemperature : AssessmentReason.None);
        // Any time spent above the critical limit gives Watch, one step above the Info given for
        // time above the warning limit.
        Add("nvme_critical_temp_time", n.CriticalTemperatureTimeMinutes, 4, DecodedValue.MinutesOf(n.CriticalTemperatureTimeMinutes),
            n.CriticalTemperatureTimeMinutes > 0 ? Severity.Watch : Severity.Ok,
            n.CriticalTemperatureTimeMinutes > 0 ? AssessmentReason.TimeAboveCriticalTemperature : AssessmentReason.None);

        // Extra sensors go to the metrics as a list as well as into the table.
        var extra = new List<(int Number, int Celsius)>();
        // Sensors are numbered by their position in the list, not by how many were added. If
        // sensor 2 cannot be converted, the list holds sensors 1 and 3.
        for (int i = 0; i < n.TemperatureSensorsKelvin.Count; i++)
        {
            var k = n.TemperatureSensorsKelvin[i];
            if (RawValueDecoder.KelvinToCelsius(k) is not int c)
            {
                continue;
            }
            extra.Add((i + 1, c));
            Add("nvme_temperature_sensor", k, 2, DecodedValue.TemperatureOf(c), arg: (i + 1).ToString(CultureInfo.InvariantCulture));
        }
        // The four thermal-management rows appear together or not at all, and only when at least
        // one of them is nonzero.
        if (n.ThermalTransitionCount1 > 0 || n.ThermalTransitionCount2 > 0 || n.ThermalTotalTime1Seconds > 0 || n.ThermalTotalTime2Seconds > 0)
        {
            Add("nvme_thermal_transition_1", n.ThermalTransitionCount1, 4, DecodedValue.CountOf(n.ThermalTransitionCount1));
            Add("nvme_thermal_transition_2", n.ThermalTransitionCount2, 4, DecodedValue.CountOf(n.ThermalTransitionCount2));
            // The seconds are shown as whole minutes through integer division, so 59 seconds shows
            // as 0 minutes.
            Add("nvme_thermal_time_1", n.ThermalTotalTime1Seconds, 4, DecodedValue.MinutesOf(n.ThermalTotalTime1Seconds / 60));
            Add("nvme_thermal_time_2", n.ThermalTotalTime2Seconds, 4, DecodedValue.MinutesOf(n.ThermalTotalTime2Seconds / 60));
        }

        // 128-bit counters are clamped into ulong for the metrics. Life remaining is floored at
        // zero, so 120 percent used gives 0 rather than a negative value.
        var metrics = new DriveMetrics
        {
            PowerOnHours = Clamp(n.PowerOnHours),
            PowerCycles = Clamp(n.PowerCycles),
            TemperatureCelsius = composite,
            AdditionalTemperatures = extra,
            HostBytesRead = ByteSize.FromNvmeDataUnits(n.DataUnitsRead),
            HostBytesWritten = ByteSize.FromNvmeDataUnits(n.DataUnitsWritten),
            LifeRemainingPercent = Math.Max(0, 100 - n.PercentageUsed),
            UnsafeShutdowns = Clamp(n.UnsafeShutdowns),
            WarningTemperatureCelsius = warnCelsius,
            CriticalTemperatureCelsius = critCelsius,
        };
        return (rows, metrics);
    }

    // ------------------------------------------------------------------- WMI

    private static (List<SmartRow> Rows, DriveMetrics Metrics) AnalyzeWmi(WmiReliabilityCounters w, MediaKind media)
    {
        // Unlike NVMe, absent counters produce no row, so the row count and the ids depend on
        // which counters were reported.
        var rows = new List<SmartRow>();
        int order = 0;

        // A negative or missing reading becomes null, so its row is skipped rather than shown.
        static ulong? NonNegative(int? v) => v is int i and >= 0 ? (ulong)i : null;

        // A null value returns before order is incremented, so the ids stay consecutive over the
        // rows that were actually added.
        void Add(string key, ulong? value, Func<ulong, DecodedValue> decode,
            Func<ulong, (Severity, AssessmentReason)>? assess = null)
        {
            if (value is not ulong v)
            {
                return;
            }
            // Counters without an assess function are always graded Ok.
            var (severity, reason) = assess?.Invoke(v) ?? (Severity.Ok, AssessmentReason.None);
            rows.Add(new SmartRow
            {
                // The counters have no identifier of their own; a running number stands in.
                Id = (++order).ToString("X2"),
                SortOrder = order,
                TextKey = key,
                Raw = v,
                RawByteWidth = 8,
                Decoded = decode(v),
                Severity = severity,
                Reason = reason,
            });
        }

        // The current temperature is graded by the drive-class ladder alone, because no limits are
        // passed. The maximum temperature and wear are shown but not graded.
        Add("wmi_temperature", NonNegative(w.TemperatureCelsius), v => DecodedValue.TemperatureOf((int)v),
            v => AssessTemperature((int)v, media));
        Add("wmi_temperature_max", NonNegative(w.TemperatureMaxCelsius), v => DecodedValue.TemperatureOf((int)v));
        Add("wmi_wear", NonNegative(w.WearPercent), v => DecodedValue.PercentOf((int)v));
        Add("wmi_power_on_hours", w.PowerOnHours, v => DecodedValue.HoursOf(v));
        Add("wmi_start_stop", w.StartStopCycleCount, v => DecodedValue.CountOf(v));
        Add("wmi_load_unload", w.LoadUnloadCycleCount, v => DecodedValue.CountOf(v));
        Add("wmi_read_errors_total", w.ReadErrorsTotal, v => DecodedValue.CountOf(v));
        Add("wmi_read_errors_corrected", w.ReadErrorsCorrected, v => DecodedValue.CountOf(v));
        // Only the uncorrected read and write counts are graded, and any nonzero value gives
        // Watch.
        Add("wmi_read_errors_uncorrected", w.ReadErrorsUncorrected, v => DecodedValue.CountOf(v),
            v => v > 0 ? (Severity.Watch, AssessmentReason.CountAboveZero) : (Severity.Ok, AssessmentReason.None));
        Add("wmi_write_errors_total", w.WriteErrorsTotal, v => DecodedValue.CountOf(v));
        Add("wmi_write_errors_corrected", w.WriteErrorsCorrected, v => DecodedValue.CountOf(v));
        Add("wmi_write_errors_uncorrected", w.WriteErrorsUncorrected, v => DecodedValue.CountOf(v),
            v => v > 0 ? (Severity.Watch, AssessmentReason.CountAboveZero) : (Severity.Ok, AssessmentReason.None));
        // The maximum latencies are shown as plain counts of milliseconds and are not graded.
        Add("wmi_read_latency_max", w.ReadLatencyMaxMs, v => DecodedValue.CountOf(v));
        Add("wmi_write_latency_max", w.WriteLatencyMaxMs, v => DecodedValue.CountOf(v));
        Add("wmi_flush_latency_max", w.FlushLatencyMaxMs, v => DecodedValue.CountOf(v));

        // The metric temperature requires a reading above zero, while the row above accepts zero.
        // Life is filled only for Ssd media with wear between 0 and 100, for example wear 30 gives
        // 70.
        var metrics = new DriveMetrics
        {
            PowerOnHours = w.PowerOnHours,
            TemperatureCelsius = w.TemperatureCelsius is > 0 ? w.TemperatureCelsius : null,
            LifeRemainingPercent = media == MediaKind.Ssd && w.WearPercent is >= 0 and <= 100
                ? 100 - w.WearPercent.Value : null,
            LoadCycles = w.LoadUnloadCycleCount,
        };
        return (rows, metrics);
    }

    /// <summary>
    /// Saturates rather than wraps, so any value of 2^64 or more becomes ulong.MaxValue.
    /// </summary>
    private static ulong Clamp(UInt128 v) => v > ulong.MaxValue ? ulong.MaxValue : (ulong)v;
}
