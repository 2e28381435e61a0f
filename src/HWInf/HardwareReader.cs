/*
 * Collects a machine's hardware and operating system inventory from several WMI namespaces, the
 * registry and the environment, and returns it as a HardwareSnapshot made of titled sections and
 * summary tiles. Read creates a fresh reader, and its Scan first calls Prefetch, which runs every
 * independent query in parallel and fills a per-instance cache keyed on namespace and query text.
 * Each later Query or One call with identical text is then answered from that cache. Section
 * builders read properties through lenient accessors that turn any failure into null, and
 * formatters turn missing values into "not reported", which Join later drops. Query failures land
 * as short messages in the snapshot's Problems list, except for the optional namespaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace HWInf;

/// <summary>
/// Gathers the whole picture - CIM, WMI, SMBIOS, display EDID, physical disk data - with the queries that can run independently running side by side, because sequentially they take several seconds.
/// Values are coerced leniently - some drivers return 32-bit numbers where the schema says 64-bit.
/// </summary>
internal sealed class HardwareReader
{
    /// <summary>
    /// Maps "namespace|query" to the objects that query returned. A failed query is stored as an
    /// empty list, so within one scan it is never retried and its problem message is written only
    /// by the first run.
    /// </summary>
    private readonly Dictionary<string, List<ManagementObject>> _cache = new();
    /// <summary>
    /// Guards every read and write of _cache, because Prefetch fills the dictionary from up to
    /// eight threads at once.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// CimV2 holds the core Win32_ classes that every section uses; the four namespaces below are
    /// the ones Prefetch puts in its optional set, whose failures never reach Problems.
    /// </summary>
    private const string CimV2 = @"root\CIMV2";
    private const string RootWmi = @"root\WMI";
    private const string Storage = @"root\Microsoft\Windows\Storage";
    private const string TpmNs = @"root\CIMV2\Security\MicrosoftTpm";
    private const string PowerNs = @"root\CIMV2\power";

    /// <summary>
    /// Each call builds a new reader, so the cache lives for one scan only and every Read queries
    /// current values again.
    /// </summary>
    public static HardwareSnapshot Read()
    {
        return new HardwareReader().Scan();
    }

    /// <summary>
    /// The order of steps matters: Prefetch must finish before the builders run, and Serial and
    /// Chassis must be set on the snapshot before BuildSummary, which copies them from snap.
    /// </summary>
    private HardwareSnapshot Scan()
    {
        var snap = new HardwareSnapshot();
        // The stopwatch starts before Prefetch, so Duration covers the parallel queries as well as
        // the formatting.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Elevation is read first because the Summary scan line and the Identity group in the OS
        // section both print it.
        snap.Elevated = IsElevated();
        // Parallel.ForEach inside Prefetch returns only after every query has finished, so each
        // One or Query call below is a cache hit, as long as its text matches the Prefetch list
        // character for character.
        Prefetch(snap.Problems);

        // Pull the core objects that the summary tiles need before the detail sections build.
        var computer = One(CimV2, "SELECT * FROM Win32_ComputerSystem", snap.Problems);
        // One returns null when the class has no instance or its query failed; every accessor
        // accepts null, so the builders below need no null checks.
        var bios = One(CimV2, "SELECT * FROM Win32_BIOS", snap.Problems);
        var board = One(CimV2, "SELECT * FROM Win32_BaseBoard", snap.Problems);
        var enclosure = One(CimV2, "SELECT * FROM Win32_SystemEnclosure", snap.Problems);
        var os = One(CimV2, "SELECT * FROM Win32_OperatingSystem", snap.Problems);
        // The list queries give an empty list on failure, so the loops in the builders simply add
        // nothing for that class.
        var cpus = Query(CimV2, "SELECT * FROM Win32_Processor", snap.Problems);
        var modules = Query(CimV2, "SELECT * FROM Win32_PhysicalMemory", snap.Problems);
        var disks = Query(CimV2, "SELECT * FROM Win32_DiskDrive", snap.Problems);
        var gpus = Query(CimV2, "SELECT * FROM Win32_VideoController", snap.Problems);

        // The ?? "" keeps these snapshot fields non-null even when Win32_ComputerSystem could not
        // be read.
        snap.Vendor = S(computer, "Manufacturer") ?? "";
        snap.Model = S(computer, "Model") ?? "";
        // The BIOS serial number is preferred; when it is missing or blank the enclosure serial is
        // used, and when both are missing the field becomes "".
        snap.Serial = S(bios, "SerialNumber") ?? S(enclosure, "SerialNumber") ?? "";
        snap.Chassis = ChassisText(enclosure);
        snap.OsName = OsCaption(os);

        // Sections are added in this fixed order, and each builder gets only the cached objects it
        // needs, together with snap for its Problems list.
        snap.Sections.Add(BuildSummary(snap, computer, bios, board, enclosure, os, cpus, modules, disks, gpus));
        snap.Sections.Add(BuildBoard(snap, board, enclosure, bios, computer));
        snap.Sections.Add(BuildProcessor(cpus, computer));
        snap.Sections.Add(BuildMemory(snap, computer, modules));
        snap.Sections.Add(BuildDisks(snap, disks));
        snap.Sections.Add(BuildVolumes(snap));
        snap.Sections.Add(BuildGraphics(gpus));
        snap.Sections.Add(BuildDisplays(snap));
        snap.Sections.Add(BuildNetwork(snap));
        snap.Sections.Add(BuildAudio(snap));
        snap.Sections.Add(BuildPeripherals(snap));
        snap.Sections.Add(BuildPower(snap));
        snap.Sections.Add(BuildOperatingSystem(snap, os, computer));
        snap.Sections.Add(BuildProblemDevices(snap));

        // Tiles are built last from the same cached objects, so they always agree with the Summary
        // section.
        snap.Tiles = BuildTiles(computer, cpus, modules, disks, gpus, os);
        // Elapsed is read just before returning, so Duration also includes the registry reads done
        // while formatting.
        snap.Duration = stopwatch.Elapsed;
        return snap;
    }

    // ---- sections ----

    private InfoSection BuildSummary(HardwareSnapshot snap, ManagementObject cs, ManagementObject bios,
                                     ManagementObject board, ManagementObject encl, ManagementObject os,
                                     List<ManagementObject> cpus, List<ManagementObject> modules,
                                     List<ManagementObject> disks, List<ManagementObject> gpus)
    {
        // Builds the overview section from the core objects, one group per hardware area, with a
        // single line for each CPU, disk and GPU.
        var s = new InfoSection { Name = "Summary", Title = "System summary" };

        s.Add("Computer name", Environment.MachineName);
        s.Add("Manufacturer", S(cs, "Manufacturer"));
        s.Add("Model", S(cs, "Model"));
        // S already maps blank text to null, and the lifted comparison null > 0 is false, so the
        // family row appears only when a value exists.
        s.AddIf(S(cs, "SystemFamily")?.Length > 0, "System family", S(cs, "SystemFamily"));
        s.AddIf(S(cs, "SystemSKUNumber")?.Length > 0, "System SKU", S(cs, "SystemSKUNumber"));
        s.Add("Serial number", snap.Serial);
        s.Add("Chassis", snap.Chassis);
        s.Add("System type", S(cs, "SystemType"));

        s.Group("Motherboard and firmware");
        // Join drops missing parts, so a board that reports only a manufacturer shows just that,
        // and one that reports neither gives "".
        s.Add("Motherboard", Join(S(board, "Manufacturer"), S(board, "Product")));
        s.Add("BIOS / UEFI", BiosText(bios));
        // FirmwareMode and SecureBootText read the environment and the registry on every call;
        // TpmText is served from the Win32_Tpm query cached by Prefetch.
        s.Add("BIOS mode", FirmwareMode());
        s.Add("Secure Boot", SecureBootText());
        s.Add("TPM", TpmText());

        s.Group("Processor");
        foreach (var cpu in cpus)
        {
            // Each processor is labelled by its socket designation, falling back to "CPU" when the
            // firmware leaves it empty.
            s.Add(S(cpu, "SocketDesignation") ?? "CPU", CpuLine(cpu));
        }

        s.Group("Memory");
        // Module capacities are summed, and the ComputerSystem total is used when no module
        // reports a size.
        s.Add("Installed RAM", BytesLong(InstalledMemory(modules, cs)));
        // The slot count comes from Win32_PhysicalMemoryArray, which Prefetch has already cached,
        // so passing Problems here adds no second message on failure.
        s.Add("Modules", MemorySlotText(modules, snap.Problems));
        s.Add("Memory type", MemoryTypeSummary(modules));

        s.Group("Storage");
        foreach (var d in disks)
        {
            // A disk of 512,110,190,592 bytes gives "477 GB" from Bytes; the interface and a media
            // word follow, joined with " · ".
            s.Add(S(d, "Caption") ?? "Disk", Join(Bytes(UL(d, "Size")), S(d, "InterfaceType"), MediaShort(d)));
        }

        s.Group("Graphics");
        foreach (var g in gpus)
        {
            // GpuMemory prefers the driver's registry figure over the 32-bit AdapterRAM property.
            s.Add(S(g, "Name") ?? "Display adapter", Join(GpuMemory(g), S(g, "VideoModeDescription")));
        }

        s.Group("Operating system");
        s.Add("Operating system", OsCaption(os));
        s.Add("Version", OsVersionText(os));
        // Dmtf converts the WMI datetime string to a DateTime, and Local formats it with the
        // current culture's short date and time; either step failing shows "not reported".
        s.Add("Installed", Local(Dmtf(os, "InstallDate")));
        s.Add("Last boot", Local(Dmtf(os, "LastBootUpTime")));
        s.Add("Uptime", UptimeText(os));
        // The user is read from the process environment, not from WMI, so it names the account
        // running this scan.
        s.Add("Logged on user", Environment.UserDomainName + "\\" + Environment.UserName);
        s.Add("Domain / workgroup", S(cs, "Domain"));

        // Non-elevated runs get a warning text in place of the elevated message.
        s.Add("Scan", snap.Elevated ? "running elevated - every value available" : "running as a standard user - SMART counters and some serial numbers stay hidden");
        return s;
    }

    private InfoSection BuildBoard(HardwareSnapshot snap, ManagementObject board, ManagementObject encl,
                                   ManagementObject bios, ManagementObject cs)
    {
        // Builds the detailed board, chassis, firmware and platform groups, reusing the chassis
        // text computed in Scan.
        var s = new InfoSection { Name = "Motherboard & BIOS", Title = "Motherboard and firmware" };

        s.Group("Motherboard");
        s.Add("Manufacturer", S(board, "Manufacturer"));
        s.Add("Product", S(board, "Product"));
        s.Add("Version", S(board, "Version"));
        s.Add("Serial number", S(board, "SerialNumber"));
        s.Add("Asset tag", S(board, "Tag"));
        // YesNo maps a null from B, for a missing or unconvertible value, to "not reported".
        s.Add("Hosting board", YesNo(B(board, "HostingBoard")));

        s.Group("Chassis");
        s.Add("Type", snap.Chassis);
        s.Add("Manufacturer", S(encl, "Manufacturer"));
        s.Add("Serial number", S(encl, "SerialNumber"));
        s.Add("Asset tag", S(encl, "SMBIOSAssetTag"));
        s.Add("Lock present", YesNo(B(encl, "LockPresent")));

        s.Group("BIOS / UEFI");
        s.Add("Vendor", S(bios, "Manufacturer"));
        // SMBIOSBIOSVersion is preferred; the generic Version property is used only when it is
        // empty.
        s.Add("Version", S(bios, "SMBIOSBIOSVersion") ?? S(bios, "Version"));
        // Passing false drops the time part, so the release date shows as a short date only.
        s.Add("Release date", Local(Dmtf(bios, "ReleaseDate"), false));
        s.Add("SMBIOS version", SmbiosVersion(bios));
        s.Add("BIOS mode", FirmwareMode());
        s.Add("Secure Boot", SecureBootText());
        s.Add("System serial number", S(bios, "SerialNumber"));
        // EcVersion treats a major number of 255 as not reported.
        s.Add("Embedded controller", EcVersion(bios));

        s.Group("Platform");
        s.Add("System type", S(cs, "SystemType"));
        s.Add("Hypervisor present", YesNo(B(cs, "HypervisorPresent")));
        s.Add("Boot state", S(cs, "BootupState"));
        // Only ThermalState codes 3 to 6 get a name; any other code, or none, shows "not
        // reported".
        s.Add("Thermal state", ThermalText(cs));
        s.Add("TPM", TpmText());
        return s;
    }

    private InfoSection BuildProcessor(List<ManagementObject> cpus, ManagementObject cs)
    {
        // Builds one group per processor object, named by the CPU's Name.
        var s = new InfoSection { Name = "Processor", Title = "Processor", Empty = "No processor reported." };
        foreach (var cpu in cpus)
        {
            s.Group(S(cpu, "Name") ?? "Processor");
            s.Add("Manufacturer", S(cpu, "Manufacturer"));
            s.Add("Socket", S(cpu, "SocketDesignation"));
            s.Add("Description", S(cpu, "Description"));
            // Num prints 0 as "0", unlike Mhz and Bit, which treat 0 as "not reported".
            s.Add("Cores", Num(U(cpu, "NumberOfCores")));
            s.Add("Logical processors", Num(U(cpu, "NumberOfLogicalProcessors")));
            s.Add("Enabled cores", Num(U(cpu, "NumberOfEnabledCore")));
            // The label reads base / max but the value is the single MaxClockSpeed property in
            // MHz.
            s.Add("Base / max clock", Mhz(U(cpu, "MaxClockSpeed")));
            s.Add("Current clock", Mhz(U(cpu, "CurrentClockSpeed")));
            s.Add("External clock", Mhz(U(cpu, "ExtClock")));
            // The WMI cache sizes are in KB; Kb multiplies by 1024 before Bytes scales them back,
            // so 8192 shows as "8 MB".
            s.Add("L2 cache", Kb(U(cpu, "L2CacheSize")));
            s.Add("L3 cache", Kb(U(cpu, "L3CacheSize")));
            s.Add("Address width", Bit(U(cpu, "AddressWidth")));
            s.Add("Data width", Bit(U(cpu, "DataWidth")));
            s.Add("Processor ID", S(cpu, "ProcessorId"));
            s.Add("Revision", Num(U(cpu, "Revision")));
            s.Add("Virtualization in firmware", YesNo(B(cpu, "VirtualizationFirmwareEnabled")));
            s.Add("Second level address translation", YesNo(B(cpu, "SecondLevelAddressTranslationExtensions")));
            s.Add("Load right now", Percent(U(cpu, "LoadPercentage")));
            s.Add("Status", S(cpu, "Status"));
            s.Add("Device ID", S(cpu, "DeviceID"));
        }

        // The Totals group comes from ComputerSystem and is added only when at least one processor
        // object came back.
        if (cpus.Count > 0)
        {
            s.Group("Totals");
            s.Add("Physical processors", Num(U(cs, "NumberOfProcessors")));
            s.Add("Logical processors", Num(U(cs, "NumberOfLogicalProcessors")));
            s.Add("Hypervisor present", YesNo(B(cs, "HypervisorPresent")));
        }
        return s;
    }

    private InfoSection BuildMemory(HardwareSnapshot snap, ManagementObject cs, List<ManagementObject> modules)
    {
        // KeyValue false with Columns makes this a table; each Row call below must pass its cells
        // in exactly the Columns order.
        var s = new InfoSection
        {
            Name = "Memory",
            Title = "Memory modules",
            KeyValue = false,
            Columns = new[] { "Slot", "Size", "Type", "Speed", "Configured", "Form factor", "Manufacturer", "Part number", "Serial number" },
            Empty = "No memory module reported. SMBIOS memory data is often hidden in virtual machines."
        };

        foreach (var m in modules)
        {
            // The slot cell joins the device locator and the bank label, leaving out whichever is
            // blank.
            s.Row(Join(S(m, "DeviceLocator"), S(m, "BankLabel")),
                  Bytes(UL(m, "Capacity")),
                  MemoryType(m),
                  Mhz(U(m, "Speed")),
                  Mhz(U(m, "ConfiguredClockSpeed")),
                  FormFactor(U(m, "FormFactor")),
                  S(m, "Manufacturer"), S(m, "PartNumber"), S(m, "SerialNumber"));
        }

        // The totals are a separate key-value section hung on the table through Extra.
        var totals = new InfoSection { Name = "Memory totals", Title = "Memory totals" };
        totals.Add("Installed RAM", BytesLong(InstalledMemory(modules, cs)));
        // This figure comes from ComputerSystem rather than from the module sum shown on the line
        // above.
        totals.Add("Usable to Windows", BytesLong(UL(cs, "TotalPhysicalMemory")));
        totals.Add("Modules fitted", modules.Count.ToString(CultureInfo.CurrentCulture));
        // Each memory array adds its own slot count and maximum, so a board that reports two
        // arrays lists two pairs of lines.
        foreach (var array in Query(CimV2, "SELECT * FROM Win32_PhysicalMemoryArray", snap.Problems))
        {
            totals.Add("Slots on board", Num(U(array, "MemoryDevices")));
            // MaxCapacity is in KB; longForm appends the exact byte count.
            totals.Add("Maximum capacity", Kb(U(array, "MaxCapacity"), longForm: true));
        }
        totals.Add("Memory type", MemoryTypeSummary(modules));
        s.Extra = totals;
        return s;
    }

    private InfoSection BuildDisks(HardwareSnapshot snap, List<ManagementObject> disks)
    {
        // Table of Win32_DiskDrive objects, each enriched with Storage Spaces data when a matching
        // MSFT_PhysicalDisk is found.
        var s = new InfoSection
        {
            Name = "Disk drives",
            Title = "Disk drives",
            KeyValue = false,
            Columns = new[] { "Model", "Size", "Media", "Bus", "Firmware", "Serial number", "Health", "Power on", "Wear", "Parts" },
            Empty = "No disk drive reported."
        };

        // The physical disks and their reliability counters are read once and shared by the table
        // loop and the detail loop.
        var physical = ReadPhysicalDisks(snap.Problems);
        foreach (var d in disks)
        {
            // A null match leaves the health, power-on and wear cells null, and the media and bus
            // cells fall back to the Win32_DiskDrive values.
            var match = MatchPhysical(physical, d);
            s.Row(S(d, "Model") ?? S(d, "Caption"),
                  Bytes(UL(d, "Size")),
                  match?.MediaType ?? MediaShort(d),
                  match?.BusType ?? S(d, "InterfaceType"),
                  S(d, "FirmwareRevision"),
                  S(d, "SerialNumber"),
                  match?.Health,
                  match?.PowerOnHours,
                  match?.Wear,
                  Num(U(d, "Partitions")));
        }

        // The detail section repeats the match per disk; MatchPhysical is deterministic, so both
        // loops pair each disk with the same physical entry.
        var detail = new InfoSection { Name = "Disk detail", Title = "Disk drive detail" };
        foreach (var d in disks)
        {
            var match = MatchPhysical(physical, d);
            detail.Group(S(d, "Model") ?? "Disk");
            detail.Add("Size", BytesLong(UL(d, "Size")));
            detail.Add("Media type", match?.MediaType ?? MediaShort(d));
            detail.Add("Bus type", match?.BusType ?? S(d, "InterfaceType"));
            detail.Add("Firmware", S(d, "FirmwareRevision"));
            detail.Add("Serial number", S(d, "SerialNumber"));
            detail.Add("Partitions", Num(U(d, "Partitions")));
            // Geometry joins the cylinder, track and sector counts that are present.
            detail.Add("Geometry", Geometry(d));
            detail.Add("Bytes per sector", Num(U(d, "BytesPerSector")));
            detail.Add("SMART status", S(d, "Status"));
            // The Storage Spaces lines appear only for matched disks; otherwise the group ends
            // with the two device IDs.
            if (match != null)
            {
                detail.Add("Health status", match.Health);
                detail.Add("Spindle speed", match.Spindle);
                detail.Add("Power on hours", match.PowerOnHours);
                detail.Add("Wear (SSD)", match.Wear);
                detail.Add("Temperature", match.Temperature);
                detail.Add("Read errors corrected", match.ReadErrors);
                detail.Add("Write errors corrected", match.WriteErrors);
            }
            detail.Add("Device ID", S(d, "DeviceID"));
            detail.Add("PNP device ID", S(d, "PNPDeviceID"));
        }
        s.Extra = detail;
        return s;
    }

    private InfoSection BuildVolumes(HardwareSnapshot snap)
    {
        // One table row per logical disk, with used space and a fill percentage computed from Size
        // and FreeSpace.
        var s = new InfoSection
        {
            Name = "Volumes",
            Title = "Volumes",
            KeyValue = false,
            Columns = new[] { "Drive", "Label", "File system", "Type", "Capacity", "Free", "Used", "Used %" },
            Empty = "No volume reported."
        };

        foreach (var v in Query(CimV2, "SELECT * FROM Win32_LogicalDisk", snap.Problems))
        {
            // Both values are ulong?, and either is null for drives without media or when the
            // property cannot be converted.
            var size = UL(v, "Size");
            var free = UL(v, "FreeSpace");
            // The pattern size is > 0 excludes both null and zero, so an empty drive never divides
            // by zero; for example, 500 GB with 40 GB free gives 92.0.
            double? used = size is > 0 && free != null ? (size.Value - free.Value) * 100.0 / size.Value : null;
            var row = InfoRow.Cells(
                S(v, "DeviceID"),
                S(v, "VolumeName"),
                S(v, "FileSystem"),
                DriveType(U(v, "DriveType")),
                Bytes(size),
                Bytes(free),
                size == null || free == null ? null : Bytes(size - free),
                used == null ? null : used.Value.ToString("0.0", CultureInfo.CurrentCulture) + " %");
            // Metric keeps the raw percentage alongside the formatted text, or null when it could
            // not be computed.
            row.Metric = used;
            // A null percentage compares false here, so volumes with unknown usage are never
            // marked as an alarm.
            if (used >= 90)
            {
                row.Kind = RowKind.Alarm;
            }
            s.Rows.Add(row);
        }
        return s;
    }

    private InfoSection BuildGraphics(List<ManagementObject> gpus)
    {
        // Builds one group per video controller, labelled by its Name.
        var s = new InfoSection { Name = "Graphics", Title = "Graphics adapters", Empty = "No display adapter reported." };
        foreach (var g in gpus)
        {
            s.Group(S(g, "Name") ?? "Display adapter");
            s.Add("Manufacturer", S(g, "AdapterCompatibility"));
            s.Add("Chip", S(g, "VideoProcessor"));
            // GpuMemory looks the adapter up in the registry by its Name before falling back to
            // AdapterRAM.
            s.Add("Dedicated memory", GpuMemory(g));
            s.Add("DAC type", S(g, "AdapterDACType"));
            s.Add("Current mode", S(g, "VideoModeDescription"));
            s.Add("Resolution", Resolution(g));
            s.Add("Refresh rate", Hz(U(g, "CurrentRefreshRate")));
            s.Add("Bits per pixel", Num(U(g, "CurrentBitsPerPixel")));
            s.Add("Driver version", S(g, "DriverVersion"));
            // Only the date part of the driver date is shown.
            s.Add("Driver date", Local(Dmtf(g, "DriverDate"), false));
            // The INF file name and its section are shown together, joined by Join.
            s.Add("INF file", Join(S(g, "InfFilename"), S(g, "InfSection")));
            s.Add("Status", S(g, "Status"));
            s.Add("PNP device ID", S(g, "PNPDeviceID"));
        }
        return s;
    }

    private InfoSection BuildDisplays(HardwareSnapshot snap)
    {
        // One table row per monitor that reports EDID identity through root\WMI.
        var s = new InfoSection
        {
            Name = "Displays",
            Title = "Displays",
            KeyValue = false,
            Columns = new[] { "Display", "Manufacturer", "Model", "Serial number", "Made", "Size", "Connection" },
            Empty = "No monitor EDID reported. Remote sessions and some docks hide it."
        };

        // These three queries pass no problems list because root\WMI is optional; Prefetch has
        // already cached them under the same text.
        var ids = Query(RootWmi, "SELECT * FROM WmiMonitorID");
        // Both extra classes are keyed by InstanceName so their rows can be paired with the ID
        // object of the same monitor.
        var displayParams = ByInstance(Query(RootWmi, "SELECT * FROM WmiMonitorBasicDisplayParams"));
        var connection = ByInstance(Query(RootWmi, "SELECT * FROM WmiMonitorConnectionParams"));

        var index = 0;
        foreach (var id in ids)
        {
            // S never returns "", and ByInstance never stores a blank key, so an ID with no
            // instance name finds no parameters.
            var instance = S(id, "InstanceName") ?? "";
            // TryGetValue leaves basic or conn null when no partner exists; ScreenSize and
            // VideoInput then return "not reported".
            displayParams.TryGetValue(instance, out var basic);
            connection.TryGetValue(instance, out var conn);
            // The pre-increment numbers the rows "Display 1", "Display 2" and so on in the order
            // WMI returned them.
            s.Row("Display " + ++index,
                  EdidVendor(Chars(id, "ManufacturerName")),
                  Chars(id, "UserFriendlyName"),
                  Chars(id, "SerialNumberID"),
                  Made(id),
                  ScreenSize(basic),
                  VideoInput(conn));
        }
        return s;
    }

    private InfoSection BuildNetwork(HardwareSnapshot snap)
    {
        // Lists physical adapters with their IP configuration, which lives in a separate class
        // joined on the Index property.
        var s = new InfoSection
        {
            Name = "Network",
            Title = "Network adapters",
            KeyValue = false,
            Columns = new[] { "Connection", "Adapter", "MAC address", "Link speed", "Status", "IP address", "DHCP" },
            Empty = "No physical network adapter reported."
        };

        // The WHERE clause limits the list to adapters that WMI flags as physical.
        var adapters = Query(CimV2, "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE", snap.Problems);
        // Configurations are keyed by Index, the value shared by both classes; a configuration
        // without an Index is skipped.
        var configs = new Dictionary<uint, ManagementObject>();
        foreach (var cfg in Query(CimV2, "SELECT * FROM Win32_NetworkAdapterConfiguration", snap.Problems))
        {
            var index = U(cfg, "Index");
            if (index != null)
            {
                // A repeated Index keeps the configuration that came last.
                configs[index.Value] = cfg;
            }
        }

        foreach (var a in adapters)
        {
            // An adapter without an Index looks up uint.MaxValue instead, and cfg stays null when
            // nothing matches.
            configs.TryGetValue(U(a, "Index") ?? uint.MaxValue, out var cfg);
            s.Row(S(a, "NetConnectionID") ?? S(a, "Name"),
                  S(a, "Name"),
                  S(a, "MACAddress"),
                  Bits(UL(a, "Speed")),
                  ConnStatus(U(a, "NetConnectionStatus")),
                  cfg == null ? null : Ips(cfg),
                  cfg == null ? null : YesNo(B(cfg, "DHCPEnabled")));
        }

        var detail = new InfoSection { Name = "Network detail", Title = "Network detail" };
        foreach (var a in adapters)
        {
            // The same join is repeated for the detail section, one group per adapter.
            configs.TryGetValue(U(a, "Index") ?? uint.MaxValue, out var cfg);
            detail.Group(S(a, "NetConnectionID") ?? S(a, "Name") ?? "Adapter");
            detail.Add("Adapter", S(a, "Name"));
            detail.Add("Manufacturer", S(a, "Manufacturer"));
            detail.Add("Adapter type", S(a, "AdapterType"));
            detail.Add("MAC address", S(a, "MACAddress"));
            detail.Add("Link speed", Bits(UL(a, "Speed")));
            detail.Add("Connection status", ConnStatus(U(a, "NetConnectionStatus")));
            detail.Add("Enabled", YesNo(B(a, "NetEnabled")));
            // The address, DNS and DHCP lines exist only for adapters with a matching
            // configuration.
            if (cfg != null)
            {
                detail.Add("IP address", Ips(cfg));
                detail.Add("Subnet mask", Strings(cfg, "IPSubnet"));
                detail.Add("Default gateway", Strings(cfg, "DefaultIPGateway"));
                detail.Add("DNS servers", Strings(cfg, "DNSServerSearchOrder"));
                detail.Add("DHCP enabled", YesNo(B(cfg, "DHCPEnabled")));
                detail.Add("DHCP server", S(cfg, "DHCPServer"));
                detail.Add("DHCP lease obtained", Local(Dmtf(cfg, "DHCPLeaseObtained")));
                detail.Add("DNS domain", S(cfg, "DNSDomain"));
            }
            detail.Add("PNP device ID", S(a, "PNPDeviceID"));
        }
        s.Extra = detail;
        return s;
    }

    private InfoSection BuildAudio(HardwareSnapshot snap)
    {
        // One table row per sound device, taken straight from Win32_SoundDevice.
        var s = new InfoSection
        {
            Name = "Audio",
            Title = "Audio devices",
            KeyValue = false,
            Columns = new[] { "Device", "Manufacturer", "Status", "Device ID" },
            Empty = "No sound device reported."
        };
        foreach (var a in Query(CimV2, "SELECT * FROM Win32_SoundDevice", snap.Problems))
        {
            s.Row(S(a, "Name"), S(a, "Manufacturer"), S(a, "Status"), S(a, "DeviceID"));
        }
        return s;
    }

    private InfoSection BuildPeripherals(HardwareSnapshot snap)
    {
        // Mixes several device classes into one table, with the Kind column naming the class of
        // each row.
        var s = new InfoSection
        {
            Name = "Peripherals",
            Title = "Peripherals and controllers",
            KeyValue = false,
            Columns = new[] { "Kind", "Device", "Detail", "Status" },
            Empty = "No peripheral reported."
        };

        foreach (var k in Query(CimV2, "SELECT * FROM Win32_Keyboard", snap.Problems))
        {
            s.Row("Keyboard", S(k, "Description"), S(k, "Layout"), S(k, "Status"));
        }

        foreach (var m in Query(CimV2, "SELECT * FROM Win32_PointingDevice", snap.Problems))
        {
            // The button count is appended only when the property is present, for example "… · 3
            // buttons".
            s.Row("Pointing device", S(m, "Name"), Join(S(m, "Manufacturer"), U(m, "NumberOfButtons") is { } buttons ? buttons + " buttons" : null), S(m, "Status"));
        }

        foreach (var c in Query(CimV2, "SELECT * FROM Win32_CDROMDrive", snap.Problems))
        {
            s.Row("Optical drive", S(c, "Name"), Join(S(c, "Drive"), S(c, "MediaType")), S(c, "Status"));
        }

        foreach (var u in Query(CimV2, "SELECT * FROM Win32_USBController", snap.Problems))
        {
            s.Row("USB controller", S(u, "Name"), S(u, "Manufacturer"), S(u, "Status"));
        }

        foreach (var p in Query(CimV2, "SELECT * FROM Win32_Printer", snap.Problems))
        {
            // PrinterState adds "offline" and "default printer" only when those flags are true.
            s.Row("Printer", S(p, "Name"), Join(S(p, "DriverName"), S(p, "PortName")), PrinterState(p));
        }
        return s;
    }

    private InfoSection BuildPower(HardwareSnapshot snap)
    {
        // Lists battery details, or one fallback line when no battery exists, then the power
        // source and active plan.
        var s = new InfoSection { Name = "Power & battery", Title = "Power and battery" };

        // Win32_PortableBattery was already run by Prefetch with the Problems list, so the call
        // below without one changes nothing about error reporting.
        var batteries = Query(CimV2, "SELECT * FROM Win32_Battery", snap.Problems);
        var portable = Query(CimV2, "SELECT * FROM Win32_PortableBattery");

        // The fallback line appears only when both battery classes return nothing.
        if (batteries.Count == 0 && portable.Count == 0)
        {
            s.Add("Battery", "no battery detected - a desktop, or the pack is removed");
        }
        else
        {
            for (var i = 0; i < batteries.Count; i++)
            {
                var b = batteries[i];
                // A battery without a Name is labelled by its position, starting at "Battery 1".
                s.Group(S(b, "Name") ?? "Battery " + (i + 1));
                s.Add("Device", S(b, "DeviceID"));
                s.Add("Chemistry", Chemistry(U(b, "Chemistry")));
                s.Add("Status", BatteryStatus(U(b, "BatteryStatus")));
                s.Add("Charge remaining", Percent(U(b, "EstimatedChargeRemaining")));
                // Minutes shows values up to 43200 minutes, 30 days; anything larger, or null,
                // shows "not reported".
                s.Add("Runtime estimate", Minutes(U(b, "EstimatedRunTime")));
                // Mv turns millivolts to volts, so 11550 gives "11.550 V" with an invariant-style
                // culture.
                s.Add("Design voltage", Mv(UL(b, "DesignVoltage")));
                // Mwh turns milliwatt-hours to watt-hours, so 57000 gives "57.00 Wh".
                s.Add("Design capacity", Mwh(U(b, "DesignCapacity")));
                s.Add("Full charge capacity", Mwh(U(b, "FullChargeCapacity")));
            }
            foreach (var b in portable)
            {
                s.Group(S(b, "Name") ?? "Portable battery");
                s.Add("Manufacturer", S(b, "Manufacturer"));
                s.Add("Manufacture date", S(b, "ManufactureDate"));
                s.Add("Chemistry", Chemistry(U(b, "Chemistry")));
                s.Add("Design capacity", Mwh(U(b, "DesignCapacity")));
                s.Add("Design voltage", Mv(UL(b, "DesignVoltage")));
                s.Add("Location", S(b, "Location"));
                s.Add("SMART battery version", S(b, "SmartBatteryVersion"));
            }
            // A fixed note line is added once after all battery groups whenever any battery was
            // found.
            s.Add("Full battery health", "AccuInfo reads the pack over IOCTL and works out its health");
        }

        s.Group("Power supply");
        // PowerSource checks only the first Win32_Battery object.
        s.Add("Power source", PowerSource());
        // The active plan query runs in the optional power namespace; each active plan adds one
        // line.
        foreach (var plan in Query(PowerNs, "SELECT * FROM Win32_PowerPlan WHERE IsActive=TRUE"))
        {
            s.Add("Active power plan", S(plan, "ElementName"));
        }
        return s;
    }

    private InfoSection BuildOperatingSystem(HardwareSnapshot snap, ManagementObject os, ManagementObject cs)
    {
        // Operating system facts from Win32_OperatingSystem, plus registry, culture and time zone
        // data from the running process.
        var s = new InfoSection { Name = "Operating system", Title = "Operating system" };
        s.Add("Name", OsCaption(os));
        s.Add("Version", OsVersionText(os));
        // BuildText appends the registry update revision to the build number when it can be read.
        s.Add("Build", BuildText(os));
        s.Add("Architecture", S(os, "OSArchitecture"));
        s.Add("Installed on", Local(Dmtf(os, "InstallDate")));
        s.Add("Last boot", Local(Dmtf(os, "LastBootUpTime")));
        s.Add("Uptime", UptimeText(os));
        // LocalDateTime is the time WMI reported when Prefetch queried it, not the moment this
        // line is built.
        s.Add("Local time", Local(Dmtf(os, "LocalDateTime")));
        // The time zone comes from the process, not from WMI.
        s.Add("Time zone", TimeZoneInfo.Local.DisplayName);
        s.Add("Windows product ID", S(os, "SerialNumber"));
        s.Add("Registered to", S(os, "RegisteredUser"));
        s.Add("Organization", S(os, "Organization"));
        s.Add("System directory", S(os, "SystemDirectory"));
        s.Add("Boot device", S(os, "BootDevice"));
        s.Add("Locale", CultureInfo.CurrentCulture.Name + " (" + CultureInfo.CurrentCulture.DisplayName + ")");

        s.Group("Memory in use");
        // These four OS properties are in KB; Kb with longForm shows a scaled size plus the exact
        // byte count.
        s.Add("Physical memory total", Kb(U(os, "TotalVisibleMemorySize"), longForm: true));
        s.Add("Physical memory free", Kb(U(os, "FreePhysicalMemory"), longForm: true));
        s.Add("Virtual memory total", Kb(U(os, "TotalVirtualMemorySize"), longForm: true));
        s.Add("Virtual memory free", Kb(U(os, "FreeVirtualMemory"), longForm: true));
        // Each page file gives one line, such as its name · 4096 MB allocated · 512 MB in use,
        // with missing parts left out.
        foreach (var p in Query(CimV2, "SELECT * FROM Win32_PageFileUsage", snap.Problems))
        {
            s.Add("Page file", Join(S(p, "Name"),
                                    U(p, "AllocatedBaseSize") is { } allocated ? allocated + " MB allocated" : null,
                                    U(p, "CurrentUsage") is { } inUse ? inUse + " MB in use" : null));
        }

        s.Group("Identity");
        s.Add("Computer name", Environment.MachineName);
        s.Add("Domain / workgroup", S(cs, "Domain"));
        s.Add("Part of domain", YesNo(B(cs, "PartOfDomain")));
        s.Add("Logged on user", Environment.UserDomainName + "\\" + Environment.UserName);
        // Repeats the elevation flag read at the start of Scan.
        s.Add("Elevated", snap.Elevated ? "yes" : "no");
        return s;
    }

    private InfoSection BuildProblemDevices(HardwareSnapshot snap)
    {
        // Lists every Plug and Play device whose configuration manager error code is non-zero.
        var s = new InfoSection
        {
            Name = "Problem devices",
            Title = "Problem devices",
            KeyValue = false,
            Columns = new[] { "Device", "Class", "Problem", "Device ID" },
            Empty = "No device reports a problem - every driver started."
        };
        // The query text, column list included, matches the Prefetch entry exactly, so this is a
        // cache hit; the WHERE clause already drops working devices.
        foreach (var d in Query(CimV2, "SELECT Name, PNPClass, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", snap.Problems))
        {
            var row = InfoRow.Cells(S(d, "Name"), S(d, "PNPClass"), CmError(U(d, "ConfigManagerErrorCode")), S(d, "DeviceID"));
            // Every row here is marked as an alarm, because the query returns only devices with an
            // error.
            row.Kind = RowKind.Alarm;
            s.Rows.Add(row);
        }
        return s;
    }

    /// <summary>
    /// Builds the short headline values from the same cached objects used by the Summary section.
    /// </summary>
    private List<InfoTile> BuildTiles(ManagementObject cs, List<ManagementObject> cpus, List<ManagementObject> modules,
                                      List<ManagementObject> disks, List<ManagementObject> gpus, ManagementObject os)
    {
        // Disk sizes are summed as ulong, and a disk with no size adds 0.
        ulong storage = 0;
        foreach (var d in disks)
        {
            storage += UL(d, "Size") ?? 0;
        }

        // Only the first processor is counted, giving for example "8 / 16 threads"; with no CPU
        // the tile shows "-".
        var cores = cpus.Count > 0 ? Num(U(cpus[0], "NumberOfCores")) + " / " + Num(U(cpus[0], "NumberOfLogicalProcessors")) + " threads" : "-";
        return new List<InfoTile>
        {
            new("Machine", Dash(Join(S(cs, "Manufacturer"), S(cs, "Model")))),
            new("Processor", ShortCpu(cpus.Count > 0 ? S(cpus[0], "Name") : null)),
            new("Cores / threads", cores),
            new("Memory", Dash(Join(Bytes(InstalledMemory(modules, cs)), MemoryTypeSummary(modules)))),
            new("Storage", disks.Count > 0 ? Bytes(storage) + " in " + disks.Count + (disks.Count == 1 ? " drive" : " drives") : "-"),
            new("Graphics", gpus.Count > 0 ? ShortGpu(S(gpus[0], "Name")) : "-"),
            new("Operating system", OsCaption(os)),
        };
    }

    // ---- queries ----

    /// <summary>
    /// Physical disk detail comes from Storage Spaces, where health and wear counters live.
    /// Win32_DiskDrive has the model and size; MSFT_PhysicalDisk adds health, media type and the smart counters.
    /// </summary>
    private List<PhysicalDisk> ReadPhysicalDisks(List<string>? problems)
    {
        // Reads MSFT_PhysicalDisk and, for each disk, its reliability counters, turning every
        // value into display text so the builders only copy strings.
        var result = new List<PhysicalDisk>();
        // The query itself passes no problems list because the Storage namespace is optional; only
        // counter failures are reported below.
        foreach (var m in Query(Storage, "SELECT * FROM MSFT_PhysicalDisk", null))
        {
            var disk = new PhysicalDisk
            {
                FriendlyName = S(m, "FriendlyName"),
                Serial = S(m, "SerialNumber"),
                Size = UL(m, "Size") ?? 0,
                MediaType = MediaType(U(m, "MediaType")),
                BusType = BusType(U(m, "BusType")),
                Health = Health(U(m, "HealthStatus")),
                Spindle = U(m, "SpindleSpeed") is > 0 and < uint.MaxValue ? U(m, "SpindleSpeed")!.Value.ToString("#,0", CultureInfo.CurrentCulture) + " rpm" : null,
            };
            // A counter failure records a problem but does not drop the disk, which keeps its base
            // fields.
            try
            {
                // GetRelated returns the counter objects associated with this disk; the collection
                // is disposed when the block ends.
                using var counters = m.GetRelated("MSFT_StorageReliabilityCounter");
                foreach (var counter in counters)
                {
                    // Each counter overwrites the same fields, so with several counters the last
                    // one decides.
                    if (counter is ManagementObject c)
                    {
                        // 12345 hours shows as "12,345 h" under a culture that groups with commas.
                        disk.PowerOnHours = U(c, "PowerOnHours") is { } h ? h.ToString("#,0", CultureInfo.CurrentCulture) + " h" : null;
                        disk.Wear = U(c, "Wear") is { } w ? w + " %" : null;
                        // A temperature of 0 becomes null, so it shows as missing rather than 0
                        // °C.
                        disk.Temperature = U(c, "Temperature") is { } t and > 0 ? t + " °C" : null;
                        disk.ReadErrors = UL(c, "ReadErrorsCorrected")?.ToString("#,0", CultureInfo.CurrentCulture);
                        disk.WriteErrors = UL(c, "WriteErrorsCorrected")?.ToString("#,0", CultureInfo.CurrentCulture);
                        // Each counter is disposed right after its values are copied out.
                        c.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // No lock is taken here because this runs on the scan thread after Prefetch has
                // finished.
                problems?.Add("SMART counters for " + (disk.FriendlyName ?? "a disk") + ": " + Short(ex));
            }
            result.Add(disk);
        }
        return result;
    }

    /// <summary>
    /// Pairs a Win32_DiskDrive with its Storage Spaces entry, trying serial number, then model
    /// against friendly name, then size.
    /// </summary>
    private static PhysicalDisk? MatchPhysical(List<PhysicalDisk> physical, ManagementObject disk)
    {
        // S returns null for a blank serial, which skips the serial step.
        var serial = S(disk, "SerialNumber");
        if (serial is { Length: > 0 })
        {
            // The first entry with an equal serial wins; the comparison ignores case.
            var bySerial = physical.FirstOrDefault(p => string.Equals(p.Serial, serial, StringComparison.OrdinalIgnoreCase));
            if (bySerial != null)
            {
                return bySerial;
            }
        }

        var model = S(disk, "Model");
        if (model is { Length: > 0 })
        {
            // The model is compared to the FriendlyName of each physical disk, again ignoring
            // case.
            var byName = physical.FirstOrDefault(p => string.Equals(p.FriendlyName, model, StringComparison.OrdinalIgnoreCase));
            if (byName != null)
            {
                return byName;
            }
        }

        // Last resort: a size within 8 MB.
        var size = UL(disk, "Size") ?? 0;
        // The unsigned difference wraps around, and the cast to long turns it back into a signed
        // gap, so Math.Abs works whichever disk is larger; sizes 4 MiB apart match, 8 MiB apart do
        // not.
        return size == 0 ? null : physical.FirstOrDefault(p => p.Size > 0 && Math.Abs((long)(p.Size - size)) < 8L * 1024 * 1024);
    }

    /// <summary>Runs every independent query at once and caches the result.</summary>
    private void Prefetch(List<string>? problems)
    {
        // The providers that do not ship on every Windows SKU are not added to problems - a missing optional namespace is normal there.
        var optional = new HashSet<string> { RootWmi, Storage, TpmNs, PowerNs };
        // Every later Query or One call must use exactly one of these strings, namespace included,
        // to be served from the cache.
        var queries = new[]
        {
            (CimV2, "SELECT * FROM Win32_ComputerSystem"),
            (CimV2, "SELECT * FROM Win32_BIOS"),
            (CimV2, "SELECT * FROM Win32_BaseBoard"),
            (CimV2, "SELECT * FROM Win32_SystemEnclosure"),
            (CimV2, "SELECT * FROM Win32_OperatingSystem"),
            (CimV2, "SELECT * FROM Win32_Processor"),
            (CimV2, "SELECT * FROM Win32_PhysicalMemory"),
            (CimV2, "SELECT * FROM Win32_PhysicalMemoryArray"),
            (CimV2, "SELECT * FROM Win32_DiskDrive"),
            (CimV2, "SELECT * FROM Win32_LogicalDisk"),
            (CimV2, "SELECT * FROM Win32_VideoController"),
            (CimV2, "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE"),
            (CimV2, "SELECT * FROM Win32_NetworkAdapterConfiguration"),
            (CimV2, "SELECT * FROM Win32_SoundDevice"),
            (CimV2, "SELECT * FROM Win32_Keyboard"),
            (CimV2, "SELECT * FROM Win32_PointingDevice"),
            (CimV2, "SELECT * FROM Win32_CDROMDrive"),
            (CimV2, "SELECT * FROM Win32_USBController"),
            (CimV2, "SELECT * FROM Win32_Printer"),
            (CimV2, "SELECT * FROM Win32_Battery"),
            (CimV2, "SELECT * FROM Win32_PortableBattery"),
            (CimV2, "SELECT * FROM Win32_PageFileUsage"),
            (CimV2, "SELECT Name, PNPClass, DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"),
            (PowerNs, "SELECT * FROM Win32_PowerPlan WHERE IsActive=TRUE"),
            (Storage, "SELECT * FROM MSFT_PhysicalDisk"),
            (RootWmi, "SELECT * FROM WmiMonitorID"),
            (RootWmi, "SELECT * FROM WmiMonitorBasicDisplayParams"),
            (RootWmi, "SELECT * FROM WmiMonitorConnectionParams"),
            (TpmNs, "SELECT * FROM Win32_Tpm"),
        };

        // At most eight queries run at once; failures in the optional namespaces are cached as
        // empty lists without a message.
        Parallel.ForEach(queries, new ParallelOptions { MaxDegreeOfParallelism = 8 }, q =>
        {
            Query(q.Item1, q.Item2, optional.Contains(q.Item1) ? null : problems);
        });
    }

    /// <summary>
    /// Returns the cached list for this namespace and query, or runs the query and stores its
    /// result.
    /// </summary>
    private List<ManagementObject> Query(string ns, string query, List<string>? problems = null)
    {
        // The key joins namespace and text, so the same class in two namespaces caches separately.
        var key = ns + "|" + query;
        lock (_gate)
        {
            if (_cache.TryGetValue(key, out var hit))
            {
                return hit;
            }
        }

        // The query runs outside the lock, so a slow provider does not hold up the other threads'
        // cache lookups.
        var result = RunQuery(ns, query, problems);
        lock (_gate)
        {
            _cache[key] = result;
        }
        return result;
    }

    /// <summary>
    /// Runs one WQL query on the local machine and returns its objects, or an empty list when
    /// anything throws.
    /// </summary>
    private static List<ManagementObject> RunQuery(string ns, string query, List<string>? problems)
    {
        var result = new List<ManagementObject>();
        try
        {
            // The searcher and the result collection are disposed at the end of the try; the
            // ManagementObjects kept in result remain in use afterwards.
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(query));
            using var found = searcher.Get();
            foreach (var obj in found)
            {
                // Only ManagementObject instances are kept, so every caller can index properties
                // directly.
                if (obj is ManagementObject mo)
                {
                    result.Add(mo);
                }
            }
        }
        catch (Exception ex)
        {
            // Without a problems list the error is dropped and the caller just sees an empty list.
            if (problems != null)
            {
                // The lock is needed because Prefetch threads share the same Problems list.
                lock (problems)
                {
                    // A failure reads like "Win32_Battery (root\CIMV2): message", using ClassOf
                    // and Short.
                    problems.Add(ClassOf(query) + " (" + ns + "): " + Short(ex));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Gives the first object of a query, or null when it returned nothing or failed.
    /// </summary>
    private ManagementObject? One(string ns, string query, List<string>? problems) => Query(ns, query, problems).FirstOrDefault();

    /// <summary>
    /// Indexes objects by their InstanceName, so objects from different root\WMI classes describing
    /// one monitor can be paired.
    /// </summary>
    private static Dictionary<string, ManagementObject> ByInstance(List<ManagementObject> items)
    {
        var map = new Dictionary<string, ManagementObject>();
        foreach (var item in items)
        {
            // An object without a name gets a fresh GUID key, so it stays in the map but no lookup
            // ever finds it.
            var instance = S(item, "InstanceName") ?? Guid.NewGuid().ToString();
            // A repeated instance name keeps the object that came last.
            map[instance] = item;
        }
        return map;
    }

    /// <summary>
    /// Pulls the class name out of a WQL query for problem messages.
    /// </summary>
    private static string ClassOf(string query)
    {
        var from = query.IndexOf("FROM ", StringComparison.OrdinalIgnoreCase);
        if (from < 0)
        {
            return query;
        }
        // Adding 5 skips "FROM ", so "SELECT * FROM Win32_NetworkAdapter WHERE …" gives
        // Win32_NetworkAdapter; text without FROM is returned whole.
        var rest = query.Substring(from + 5).Trim();
        var end = rest.IndexOf(' ');
        return end < 0 ? rest : rest.Substring(0, end);
    }

    /// <summary>
    /// Shortens an exception to its message with surrounding whitespace and any trailing periods
    /// removed.
    /// </summary>
    private static string Short(Exception ex) => ex.Message.Trim().TrimEnd('.');

    // ---- WMI value access ----
    //
    // WMI hands back a different type depending on driver and schema. Every caller wants one thing, so the lenient coercions live here once instead of at 200 call sites.

    private static object? P(ManagementObject? mo, string name)
    {
        // A null object reads as null, so callers can pass the result of One straight in.
        if (mo == null) return null;
        // Any exception from the indexer, such as for a property this class lacks, becomes null
        // instead of failing the section.
        try { return mo[name]; }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { return null; }
    }

    /// <summary>A non-empty string property, trimmed.</summary>
    private static string? S(ManagementObject? mo, string name)
    {
        // Whitespace-only text becomes null, so callers can chain ?? fallbacks on any blank value.
        var text = P(mo, name)?.ToString()?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>A numeric property. Works whether the driver returned 32-bit or 64-bit.</summary>
    private static uint? U(ManagementObject? mo, string name)
    {
        var v = P(mo, name);
        // Convert accepts any integral type, and numeric strings in invariant format; a 64-bit
        // value above uint.MaxValue, or a negative one, throws and becomes null.
        try { return v == null ? null : Convert.ToUInt32(v, CultureInfo.InvariantCulture); }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { return null; }
    }

    private static ulong? UL(ManagementObject? mo, string name)
    {
        var v = P(mo, name);
        // Same as U but 64-bit, used for sizes and byte counts that can pass 4 GB.
        try { return v == null ? null : Convert.ToUInt64(v, CultureInfo.InvariantCulture); }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { return null; }
    }

    private static bool? B(ManagementObject? mo, string name)
    {
        var v = P(mo, name);
        // Convert.ToBoolean accepts a bool, the strings "True" or "False", or a number, where any
        // non-zero value is true.
        try { return v == null ? null : Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { return null; }
    }

    private static DateTime? Dmtf(ManagementObject? mo, string name)
    {
        // Goes through S, so a blank datetime string is treated as missing.
        var s = S(mo, name);
        if (s == null)
        {
            return null;
        }
        // ManagementDateTimeConverter parses the DMTF datetime format; a malformed string becomes
        // null.
        try { return ManagementDateTimeConverter.ToDateTime(s); }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { return null; }
    }

    private static string? Chars(ManagementObject? mo, string name)
    {
        // EDID text fields arrive as arrays of ushort codes, one character per element.
        if (P(mo, name) is not ushort[] codes)
        {
            return null;
        }
        var sb = new System.Text.StringBuilder();
        foreach (var c in codes)
        {
            // The text ends at the first zero code; any padding after it is ignored.
            if (c == 0) break;
            sb.Append((char)c);
        }
        // Trimming also removes padding spaces, and an all-blank field becomes null.
        var text = sb.ToString().Trim();
        return text.Length == 0 ? null : text;
    }

    private static string? Strings(ManagementObject? mo, string name)
    {
        // Only true string arrays are joined; a missing or empty array gives null, and Join then
        // drops it.
        if (P(mo, name) is not string[] values || values.Length == 0)
        {
            return null;
        }
        return string.Join(", ", values);
    }

    /// <summary>
    /// Every address the configuration reports is shown, joined with ", ".
    /// </summary>
    private static string? Ips(ManagementObject cfg) => Strings(cfg, "IPAddress");

    // ---- formatting ----

    private static string Join(params string?[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p) && p != "not reported"));

    /// <summary>
    /// Used by the tiles, so an empty Join result shows "-" rather than nothing.
    /// </summary>
    private static string Dash(string s) => s.Length == 0 ? "-" : s;

    /// <summary>
    /// Formats with group separators from the current culture; 0 prints as "0", and only null
    /// becomes "not reported".
    /// </summary>
    private static string Num(uint? v) => v?.ToString("#,0", CultureInfo.CurrentCulture) ?? "not reported";

    /// <summary>
    /// Three-way: null becomes "not reported", so a missing flag is never shown as "no".
    /// </summary>
    private static string YesNo(bool? v) => v == null ? "not reported" : v.Value ? "yes" : "no";

    /// <summary>
    /// A width of 0 is treated as not reported, just like a missing value.
    /// </summary>
    private static string Bit(uint? v) => v is null or 0 ? "not reported" : v + " bit";

    private static string Percent(uint? v) => v == null ? "not reported" : v + " %";

    /// <summary>
    /// A refresh rate of 0 is treated as not reported.
    /// </summary>
    private static string Hz(uint? v) => v is null or 0 ? "not reported" : v + " Hz";

    /// <summary>
    /// 3400 gives "3,400 MHz" under a comma-grouping culture; 0 means not reported.
    /// </summary>
    private static string Mhz(uint? v) => v is null or 0 ? "not reported" : v.Value.ToString("#,0", CultureInfo.CurrentCulture) + " MHz";

    /// <summary>
    /// Millivolts to volts with three decimals.
    /// </summary>
    private static string Mv(ulong? v) => v is null or 0 ? "not reported" : (v.Value / 1000.0).ToString("0.000", CultureInfo.CurrentCulture) + " V";

    /// <summary>
    /// Milliwatt-hours to watt-hours with two decimals.
    /// </summary>
    private static string Mwh(uint? v) => v is null or 0 ? "not reported" : (v.Value / 1000.0).ToString("0.00", CultureInfo.CurrentCulture) + " Wh";

    /// <summary>
    /// The pattern is false for null, so both null and values over 43200 fall through to "not
    /// reported".
    /// </summary>
    private static string Minutes(uint? v) => v is <= 43200 ? v + " min" : "not reported";

    /// <summary>
    /// Converts a kilobyte count to a byte size; null or 0 is not reported.
    /// </summary>
    private static string Kb(uint? kilobytes, bool longForm = false)
    {
        if (kilobytes is null or 0)
        {
            return "not reported";
        }
        // Multiplying by 1024UL widens to ulong, so the largest uint KB value cannot overflow.
        var bytes = kilobytes.Value * 1024UL;
        return longForm ? BytesLong(bytes) : Bytes(bytes);
    }

    /// <summary>
    /// Scales a byte count by 1024 per step and picks fewer decimals as the number grows.
    /// </summary>
    private static string Bytes(ulong? bytes)
    {
        if (bytes is null or 0)
        {
            return "not reported";
        }
        double v = bytes.Value;
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        var u = 0;
        // Division stops at PB, so larger values stay in PB rather than running past the end of
        // units.
        while (v >= 1024 && u < units.Length - 1)
        {
            v /= 1024;
            u++;
        }
        // 1,500,000,000 bytes is about 1.397 after three divisions, formatted "0.##" as "1.4 GB";
        // a value of 476.9 uses "0" and shows "477 GB".
        var fmt = v >= 100 ? "0" : v >= 10 ? "0.#" : "0.##";
        return v.ToString(fmt, CultureInfo.CurrentCulture) + " " + units[u];
    }

    /// <summary>
    /// Sums module capacities; modules without a capacity add 0.
    /// </summary>
    private static ulong? InstalledMemory(List<ManagementObject> modules, ManagementObject cs)
    {
        ulong total = 0;
        foreach (var m in modules)
        {
            total += UL(m, "Capacity") ?? 0;
        }
        // When no module reports a size the ComputerSystem total is used instead, which is null
        // when that object is missing too.
        return total > 0 ? total : UL(cs, "TotalPhysicalMemory");
    }

    /// <summary>
    /// Adds the exact count, for example "477 GB  (512,110,190,592 bytes)".
    /// </summary>
    private static string BytesLong(ulong? bytes)
    {
        if (bytes is null or 0)
        {
            return "not reported";
        }
        return Bytes(bytes) + "  (" + bytes.Value.ToString("#,0", CultureInfo.CurrentCulture) + " bytes)";
    }

    /// <summary>
    /// Network speeds scale by 1000 per step, not 1024, and stop at Gbit/s.
    /// </summary>
    private static string Bits(ulong? bitsPerSecond)
    {
        if (bitsPerSecond is null or 0)
        {
            return "not reported";
        }
        double v = bitsPerSecond.Value;
        string[] units = { "bit/s", "Kbit/s", "Mbit/s", "Gbit/s" };
        var u = 0;
        while (v >= 1000 && u < units.Length - 1)
        {
            v /= 1000;
            u++;
        }
        // 1,000,000,000 gives "1 Gbit/s"; 2,500,000 gives "2.5 Mbit/s".
        return v.ToString(v >= 10 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[u];
    }

    /// <summary>
    /// "g" gives the culture's short date and time; "d" gives only the short date.
    /// </summary>
    private static string Local(DateTime? t, bool withTime = true)
        => t == null ? "not reported" : t.Value.ToString(withTime ? "g" : "d", CultureInfo.CurrentCulture);

    // ---- decoding ----

    private string ChassisText(ManagementObject encl)
    {
        // ChassisTypes is an array of SMBIOS codes; a missing or empty array gives "", which the
        // Summary and Board sections print as is.
        if (P(encl, "ChassisTypes") is not ushort[] types || types.Length == 0)
        {
            return "";
        }
        // Several codes are all named, for example 9 and 10 give "Laptop, Notebook".
        return string.Join(", ", types.Select(ChassisName));
    }

    /// <summary>
    /// Codes not in the table show as "Type " plus the number, so no value is lost.
    /// </summary>
    private static string ChassisName(ushort t) => t switch
    {
        1 => "Other",
        2 => "Unknown",
        3 => "Desktop",
        4 => "Low profile desktop",
        5 => "Pizza box",
        6 => "Mini tower",
        7 => "Tower",
        8 => "Portable",
        9 => "Laptop",
        10 => "Notebook",
        11 => "Hand held",
        12 => "Docking station",
        13 => "All in one",
        14 => "Sub notebook",
        15 => "Space saving",
        16 => "Lunch box",
        17 => "Main system chassis",
        18 => "Expansion chassis",
        19 => "Sub chassis",
        20 => "Bus expansion chassis",
        21 => "Peripheral chassis",
        22 => "Storage chassis",
        23 => "Rack mount chassis",
        24 => "Sealed case PC",
        30 => "Tablet",
        31 => "Convertible",
        32 => "Detachable",
        33 => "IoT gateway",
        34 => "Embedded PC",
        35 => "Mini PC",
        36 => "Stick PC",
        _ => "Type " + t.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Tries the SMBIOS memory code first, then the WMI MemoryType code, then gives "not reported".
    /// </summary>
    private string MemoryType(ManagementObject m)
    {
        var t = SmbiosMemory(U(m, "SMBIOSMemoryType"));
        if (t.Length == 0)
        {
            t = WmiMemory(U(m, "MemoryType"));
        }
        return t.Length == 0 ? "not reported" : t;
    }

    /// <summary>
    /// Codes not listed return "", which MemoryType takes as the signal to try the other property.
    /// </summary>
    private static string SmbiosMemory(uint? code) => code switch
    {
        3 => "DRAM",
        4 => "EDRAM",
        5 => "VRAM",
        6 => "SRAM",
        7 => "RAM",
        8 => "ROM",
        9 => "Flash",
        10 => "EEPROM",
        11 => "FEPROM",
        12 => "EPROM",
        13 => "CDRAM",
        14 => "3DRAM",
        15 => "SDRAM",
        16 => "SGRAM",
        17 => "RDRAM",
        18 => "DDR",
        19 => "DDR2",
        20 => "DDR2 FB-DIMM",
        24 => "DDR3",
        25 => "FBD2",
        26 => "DDR4",
        27 => "LPDDR",
        28 => "LPDDR2",
        29 => "LPDDR3",
        30 => "LPDDR4",
        31 => "Non-volatile",
        32 => "HBM",
        33 => "HBM2",
        34 => "DDR5",
        35 => "LPDDR5",
        _ => "",
    };

    // Win32_PhysicalMemory.MemoryType: its own first four, then EDRAM to DDR2 FB-DIMM two above the SMBIOS codes.
    private static string WmiMemory(uint? code) => code switch
    {
        2 => "DRAM",
        3 => "Synchronous DRAM",
        4 => "Cache DRAM",
        5 => "EDO",
        >= 6 and <= 22 => SmbiosMemory(code - 2),
        _ => SmbiosMemory(code),
    };

    /// <summary>
    /// Unlisted codes, including 0, show "not reported".
    /// </summary>
    private static string FormFactor(uint? code) => code switch
    {
        1 => "Other",
        2 => "SIP",
        3 => "DIP",
        4 => "ZIP",
        5 => "SOJ",
        6 => "Proprietary",
        7 => "SIMM",
        8 => "DIMM",
        9 => "TSOP",
        10 => "PGA",
        11 => "RIMM",
        12 => "SODIMM",
        13 => "SRIMM",
        14 => "SMD",
        15 => "SSMP",
        16 => "QFP",
        17 => "TQFP",
        18 => "SOIC",
        19 => "LCC",
        20 => "PLCC",
        21 => "BGA",
        22 => "FPBGA",
        23 => "LGA",
        _ => "not reported",
    };

    /// <summary>
    /// Combines the distinct memory types of all modules with a shared speed when every module
    /// agrees on one.
    /// </summary>
    private string MemoryTypeSummary(List<ManagementObject> modules)
    {
        // Unknown types are dropped before Distinct, so one unknown module does not add a "not
        // reported" entry.
        var types = modules.Select(MemoryType).Where(t => t != "not reported").Distinct().ToList();
        // Returns "" rather than "not reported", so Join drops it in the tile.
        if (types.Count == 0)
        {
            return "";
        }
        // The configured speed is preferred over the rated speed; zero and null speeds are dropped
        // before Distinct.
        var speeds = modules.Select(m => U(m, "ConfiguredClockSpeed") ?? U(m, "Speed")).Where(v => v is > 0).Distinct().ToList();
        // Two modules at 3200 give " 3,200 MHz"; modules at different speeds give no speed at all.
        var speed = speeds.Count == 1 ? " " + speeds[0]!.Value.ToString("#,0", CultureInfo.CurrentCulture) + " MHz" : "";
        return string.Join(" / ", types) + speed;
    }

    /// <summary>
    /// Reports used slots against the total of all memory arrays, or just a module count when no
    /// array gives a slot total.
    /// </summary>
    private string MemorySlotText(List<ManagementObject> modules, List<string> problems)
    {
        var arrays = Query(CimV2, "SELECT * FROM Win32_PhysicalMemoryArray", problems);
        uint slots = 0;
        foreach (var a in arrays)
        {
            slots += U(a, "MemoryDevices") ?? 0;
        }
        // Two modules in four slots give "2 of 4 slots used"; with no slot data, one module gives
        // "1 module".
        return slots > 0 ? modules.Count + " of " + slots + " slots used" : modules.Count + " module" + (modules.Count == 1 ? "" : "s");
    }

    /// <summary>
    /// Shortens the free-text WMI media type by looking for the words Fixed or Removable, ignoring
    /// case; other text is returned unchanged.
    /// </summary>
    private string MediaShort(ManagementObject disk)
    {
        var media = S(disk, "MediaType");
        if (media == null)
        {
            return "not reported";
        }
        if (media.IndexOf("Fixed", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Fixed disk";
        }
        return media.IndexOf("Removable", StringComparison.OrdinalIgnoreCase) >= 0 ? "Removable" : media;
    }

    /// <summary>
    /// Storage Spaces media codes; 0 and any other unlisted code give "unspecified".
    /// </summary>
    private static string MediaType(uint? code) => code switch
    {
        3 => "HDD",
        4 => "SSD",
        5 => "SCM",
        _ => "unspecified",
    };

    /// <summary>
    /// Storage Spaces bus codes; unlisted codes, such as 14, give "not reported".
    /// </summary>
    private static string BusType(uint? code) => code switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        15 => "Virtual disk",
        16 => "Storage Spaces",
        17 => "NVMe",
        _ => "not reported",
    };

    /// <summary>
    /// Storage Spaces health codes 0 to 2; anything else is "not reported".
    /// </summary>
    private static string Health(uint? code) => code switch
    {
        0 => "Healthy",
        1 => "Warning",
        2 => "Unhealthy",
        _ => "not reported",
    };

    /// <summary>
    /// Each geometry value is included only when present, for example "1,234 cylinders · 255
    /// tracks/cylinder · 63 sectors/track".
    /// </summary>
    private string Geometry(ManagementObject d)
    {
        return Join(
            UL(d, "TotalCylinders") is { } cy ? cy.ToString("#,0", CultureInfo.CurrentCulture) + " cylinders" : null,
            U(d, "TracksPerCylinder") is { } tr ? tr + " tracks/cylinder" : null,
            U(d, "SectorsPerTrack") is { } sec ? sec + " sectors/track" : null);
    }

    /// <summary>
    /// Win32_LogicalDisk drive type codes 0 to 6.
    /// </summary>
    private static string DriveType(uint? code) => code switch
    {
        0 => "Unknown",
        1 => "No root directory",
        2 => "Removable",
        3 => "Local disk",
        4 => "Network drive",
        5 => "Optical disc",
        6 => "RAM disk",
        _ => "not reported",
    };

    /// <summary>
    /// NetConnectionStatus codes 0 to 12; any other value gives "not reported".
    /// </summary>
    private static string ConnStatus(uint? code) => code switch
    {
        0 => "Disconnected",
        1 => "Connecting",
        2 => "Connected",
        3 => "Disconnecting",
        4 => "Hardware not present",
        5 => "Hardware disabled",
        6 => "Hardware malfunction",
        7 => "Media disconnected",
        8 => "Authenticating",
        9 => "Authentication succeeded",
        10 => "Authentication failed",
        11 => "Invalid address",
        12 => "Credentials required",
        _ => "not reported",
    };

    /// <summary>
    /// Joins the printer status with "offline" and "default printer", each added only when its flag
    /// is true.
    /// </summary>
    private string PrinterState(ManagementObject p)
    {
        return Join(S(p, "Status"), B(p, "WorkOffline") == true ? "offline" : null,
                    B(p, "Default") == true ? "default printer" : null);
    }

    /// <summary>
    /// Battery chemistry codes 1 to 8; anything else gives "not reported".
    /// </summary>
    private static string Chemistry(uint? code) => code switch
    {
        1 => "Other",
        2 => "Unknown",
        3 => "Lead acid",
        4 => "Nickel cadmium",
        5 => "Nickel metal hydride",
        6 => "Lithium-ion",
        7 => "Zinc air",
        8 => "Lithium polymer",
        _ => "not reported",
    };

    /// <summary>
    /// Battery status codes; 10 and anything above 11 give "not reported".
    /// </summary>
    private static string BatteryStatus(uint? code) => code switch
    {
        1 => "Discharging",
        2 => "On AC power",
        3 => "Fully charged",
        4 => "Low",
        5 => "Critical",
        6 => "Charging",
        7 => "Charging and high",
        8 => "Charging and low",
        9 => "Charging and critical",
        11 => "Partially charged",
        _ => "not reported",
    };

    /// <summary>Says what a Device Manager error code means. Any other code keeps its number.</summary>
    private static string CmError(uint? code)
    {
        // Codes not listed show as "Configuration manager code" with their number, or "?" when no
        // code was read.
        return code switch
        {
            1 => "Not configured correctly (code 1)",
            3 => "Driver may be corrupted (code 3)",
            10 => "Cannot start (code 10)",
            12 => "Not enough resources (code 12)",
            14 => "Needs a restart (code 14)",
            16 => "Resources not fully identified (code 16)",
            18 => "Reinstall the drivers (code 18)",
            19 => "Registry may be corrupted (code 19)",
            21 => "Windows is removing the device (code 21)",
            22 => "Disabled (code 22)",
            24 => "Not present or not working (code 24)",
            28 => "Drivers not installed (code 28)",
            31 => "Windows cannot load the driver (code 31)",
            32 => "Start type is disabled (code 32)",
            37 => "Driver returned a failure (code 37)",
            39 => "Driver corrupted or missing (code 39)",
            43 => "Stopped by the device itself (code 43)",
            45 => "Not currently connected (code 45)",
            _ => "Configuration manager code " + (code?.ToString(CultureInfo.InvariantCulture) ?? "?"),
        };
    }

    /// <summary>
    /// Codes 3 to 6 are named; the others, including 1 and 2, give "not reported".
    /// </summary>
    private static string ThermalText(ManagementObject cs)
    {
        return U(cs, "ThermalState") switch
        {
            3 => "Safe",
            4 => "Warning",
            5 => "Critical",
            6 => "Non-recoverable",
            _ => "not reported",
        };
    }

    /// <summary>
    /// One CPU per line: name, core count, thread count and maximum clock, with missing parts
    /// dropped by Join.
    /// </summary>
    private string CpuLine(ManagementObject cpu)
    {
        return Join(S(cpu, "Name"),
                    U(cpu, "NumberOfCores") is { } cores ? cores + " cores" : null,
                    U(cpu, "NumberOfLogicalProcessors") is { } threads ? threads + " threads" : null,
                    Mhz(U(cpu, "MaxClockSpeed")));
    }

    /// <summary>
    /// Shortens a CPU name for the tile, so "Xyz(R) Model(TM) 9 CPU @ 3.00GHz" becomes "Xyz Model
    /// 9".
    /// </summary>
    private static string ShortCpu(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "-";
        }
        // Trademark marks and the word " CPU" are removed; the replacements are case-sensitive.
        var s = name.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Replace(" CPU", "");
        // Everything from " @ " on, the clock part, is cut; at > 0 keeps a name that starts with
        // it unchanged.
        var at = s.IndexOf(" @ ", StringComparison.Ordinal);
        if (at > 0)
        {
            s = s.Substring(0, at);
        }
        // Splitting with RemoveEmptyEntries and joining again collapses the double spaces left by
        // the removals.
        return string.Join(" ", s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Only "(R)" and "(TM)" are removed from GPU names, then the ends are trimmed.
    /// </summary>
    private static string ShortGpu(string? name)
    {
        return string.IsNullOrWhiteSpace(name) ? "-" : name.Replace("(R)", "").Replace("(TM)", "").Trim();
    }

    /// <summary>
    /// A missing caption gives "Windows"; the "Microsoft " prefix is removed wherever it appears.
    /// </summary>
    private static string OsCaption(ManagementObject os)
    {
        return (S(os, "Caption") ?? "Windows").Replace("Microsoft ", "").Trim();
    }

    /// <summary>
    /// Joins the WMI version with the registry's DisplayVersion, or ReleaseId when DisplayVersion
    /// is absent, shown in brackets when either exists.
    /// </summary>
    private static string OsVersionText(ManagementObject os)
    {
        var display = RegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")
                   ?? RegString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") ?? "";
        // When WMI has no version, the running process's OS version is used.
        var version = S(os, "Version") ?? Environment.OSVersion.Version.ToString();
        return display.Length > 0 ? version + " (" + display + ")" : version;
    }

    /// <summary>
    /// Combines the build number with the update revision from the registry.
    /// </summary>
    private static string BuildText(ManagementObject os)
    {
        var build = S(os, "BuildNumber") ?? Environment.OSVersion.Version.Build.ToString(CultureInfo.InvariantCulture);
        // UBR is the update revision; without it everybody on the same feature update looks identical.
        var ubr = RegValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
        if (ubr == null)
        {
            return build;
        }
        // The UBR value is read as a 32-bit integer and added after a dot; a value that cannot
        // convert leaves the build unchanged.
        try { return build + "." + Convert.ToInt32(ubr, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture); }
        catch { return build; }
    }

    /// <summary>
    /// Uptime runs from the WMI last boot time to the local clock now.
    /// </summary>
    private static string UptimeText(ManagementObject os)
    {
        var boot = Dmtf(os, "LastBootUpTime");
        if (boot == null)
        {
            return "not reported";
        }
        // Dmtf gives a local DateTime, so it is compared with DateTime.Now rather than UTC.
        var span = DateTime.Now - boot.Value;
        // A boot time in the future, for example after a clock change, shows "not reported" rather
        // than a negative span.
        if (span < TimeSpan.Zero)
        {
            return "not reported";
        }
        // 27 hours and 5 minutes gives "1 d 3 h 5 min"; under a day the days part is left out.
        return span.Days > 0 ? span.Days + " d " + span.Hours + " h " + span.Minutes + " min" : span.Hours + " h " + span.Minutes + " min";
    }

    /// <summary>
    /// Vendor, version and release date in one line, with missing parts dropped.
    /// </summary>
    private string BiosText(ManagementObject bios)
    {
        return Join(S(bios, "Manufacturer"), S(bios, "SMBIOSBIOSVersion"),
                    Local(Dmtf(bios, "ReleaseDate"), false));
    }

    /// <summary>
    /// Major 3 with no minor gives "3.0"; only a missing major gives "not reported".
    /// </summary>
    private static string SmbiosVersion(ManagementObject bios)
    {
        var maj = U(bios, "SMBIOSMajorVersion");
        var min = U(bios, "SMBIOSMinorVersion");
        return maj == null ? "not reported" : maj + "." + (min ?? 0);
    }

    /// <summary>
    /// A major number of 255 is treated as not reported, as well as null; the minor defaults to 0.
    /// </summary>
    private static string EcVersion(ManagementObject bios)
    {
        var maj = U(bios, "EmbeddedControllerMajorVersion");
        var min = U(bios, "EmbeddedControllerMinorVersion");
        return maj is null or 255 ? "not reported" : maj + "." + (min ?? 0);
    }

    /// <summary>
    /// Both dimensions must be non-zero, otherwise "not reported"; for example "1920 x 1080".
    /// </summary>
    private string Resolution(ManagementObject g)
    {
        var w = U(g, "CurrentHorizontalResolution");
        var h = U(g, "CurrentVerticalResolution");
        return w is null or 0 || h is null or 0 ? "not reported" : w + " x " + h;
    }

    /// <summary>
    /// Returns the registry memory size when one is found, otherwise AdapterRAM, otherwise "not
    /// reported".
    /// </summary>
    private string GpuMemory(ManagementObject g)
    {
        // AdapterRAM is a 32-bit field that wraps at 4 GB, so it reports nonsense on modern cards. The driver's own registry value is the real size.
        var registry = GpuMemoryFromRegistry(S(g, "Name"));
        // The pattern is false for null and 0, so either falls through to AdapterRAM.
        if (registry is > 0)
        {
            return Bytes(registry);
        }
        var ram = U(g, "AdapterRAM");
        return ram is null or 0 ? "not reported" : Bytes(ram);
    }

    /// <summary>Reads the adapter's own memory figure from the display class key, where the full 64-bit value lives.</summary>
    private static ulong? GpuMemoryFromRegistry(string? adapterName)
    {
        // Without an adapter name there is nothing to match the registry entries against.
        if (adapterName == null)
        {
            return null;
        }
        try
        {
            // Each numbered subkey of this class key describes one adapter; a missing key gives
            // null.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (key == null)
            {
                return null;
            }
            foreach (var sub in key.GetSubKeyNames())
            {
                if (sub.Length != 4) continue; // Only the numeric instance keys, not the Properties one.
                using var adapter = key.OpenSubKey(sub);
                // The subkey's DriverDesc must equal the WMI adapter name, trimmed and ignoring
                // case; two adapters with the same name both get the first match's size.
                if (adapter?.GetValue("DriverDesc") is not string desc || !string.Equals(desc.Trim(), adapterName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The registry returns a QWORD as a long, which Convert turns into ulong; this
                // 64-bit value is checked first.
                if (adapter.GetValue("HardwareInformation.qwMemorySize") is { } qw)
                {
                    return Convert.ToUInt64(qw, CultureInfo.InvariantCulture);
                }
                // The older binary value is read as a UInt32 from its first four bytes in the
                // machine's byte order; shorter arrays are skipped.
                if (adapter.GetValue("HardwareInformation.MemorySize") is byte[] dword && dword.Length >= 4)
                {
                    return BitConverter.ToUInt32(dword, 0);
                }
            }
        }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { }
        // Reached when nothing matched, no size value was present, or any registry call threw.
        return null;
    }

    /// <summary>
    /// Formats the EDID manufacture week and year from WmiMonitorID.
    /// </summary>
    private string Made(ManagementObject m)
    {
        var week = U(m, "WeekOfManufacture");
        var year = U(m, "YearOfManufacture");
        if (year is null or 0)
        {
            return "not reported";
        }
        // A week from 1 to 53 gives "week W / Y"; any other week shows the year alone.
        return week is > 0 and <= 53 ? "week " + week + " / " + year : year.ToString()!;
    }

    /// <summary>
    /// Works out the screen diagonal in inches from the EDID image size in centimetres.
    /// </summary>
    private string ScreenSize(ManagementObject? par)
    {
        var w = U(par, "MaxHorizontalImageSize");
        var h = U(par, "MaxVerticalImageSize");
        if (w is null or 0 || h is null or 0)
        {
            return "not reported";
        }
        // EDID gives centimetres; monitors are sold by the diagonal in inches.
        var diagonal = Math.Sqrt(w.Value * (double)w.Value + h.Value * (double)h.Value) / 2.54;
        // 60 x 34 cm gives a diagonal of about 68.96 cm, so "27.2\"  (60 x 34 cm)".
        return diagonal.ToString("0.0", CultureInfo.CurrentCulture) + "\"  (" + w + " x " + h + " cm)";
    }

    private static string VideoInput(ManagementObject? conn)
    {
        // Video output technology codes from WmiMonitorConnectionParams; a null par or conn gives
        // "not reported".
        var tech = U(conn, "VideoOutputTechnology");
        return tech switch
        {
            0 => "VGA (D-Sub)",
            1 => "S-Video",
            2 => "Composite",
            3 => "Component",
            4 => "DVI",
            5 => "HDMI",
            6 => "LVDS",
            8 => "D-Jpn",
            9 => "SDI",
            10 => "DisplayPort",
            11 => "DisplayPort embedded",
            12 => "UDI",
            13 => "UDI embedded",
            14 => "SDTV dongle",
            15 => "Miracast",
            _ => tech == 0x80000000 ? "Internal panel" : "not reported",
        };
    }

    /// <summary>Turns the three-letter EDID vendor code into a company name. An unknown code is shown as-is.</summary>
    private static string EdidVendor(string? code)
    {
        // Each known three-letter code maps to a name with the code in brackets; an unknown code
        // is returned unchanged, and null gives "not reported".
        return code switch
        {
            "AUO" => "AU Optronics (AUO)",
            "LGD" => "LG Display (LGD)",
            "SDC" => "Samsung Display (SDC)",
            "BOE" => "BOE (BOE)",
            "CMN" => "Chi Mei Innolux (CMN)",
            "SHP" => "Sharp (SHP)",
            "SAM" => "Samsung (SAM)",
            "DEL" => "Dell (DEL)",
            "GSM" => "LG (GSM)",
            "ACR" => "Acer (ACR)",
            "AOC" => "AOC (AOC)",
            "BNQ" => "BenQ (BNQ)",
            "HWP" => "HP (HWP)",
            "HPN" => "HP (HPN)",
            "PHL" => "Philips (PHL)",
            "ACI" => "Asus (ACI)",
            "AUS" => "Asus (AUS)",
            "LEN" => "Lenovo (LEN)",
            "IVM" => "Iiyama (IVM)",
            "EIZ" => "Eizo (EIZ)",
            "NEC" => "NEC (NEC)",
            "VSC" => "ViewSonic (VSC)",
            "MSI" => "MSI (MSI)",
            "GBT" => "Gigabyte (GBT)",
            "APP" => "Apple (APP)",
            _ => code ?? "not reported",
        };
    }

    /// <summary>
    /// Reports the boot firmware type, first from the firmware_type environment variable and then
    /// from the registry.
    /// </summary>
    private static string FirmwareMode()
    {
        var fw = Environment.GetEnvironmentVariable("firmware_type");
        if (!string.IsNullOrEmpty(fw))
        {
            // "UEFI" is normalized to upper case; any other value is returned exactly as read.
            return fw!.Equals("UEFI", StringComparison.OrdinalIgnoreCase) ? "UEFI" : fw;
        }
        // Fallback for processes the env var did not reach.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        // The code treats the SecureBoot State key's presence as UEFI and its absence as legacy
        // BIOS.
        return key == null ? "Legacy BIOS" : "UEFI";
    }

    /// <summary>
    /// Reads UEFISecureBootEnabled: 1 gives "on", any other integer "off", a missing value the
    /// legacy BIOS text.
    /// </summary>
    private static string SecureBootText()
    {
        var v = RegValue(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        if (v == null)
        {
            return "not available (legacy BIOS boot)";
        }
        // A value that cannot convert to an integer gives "not reported".
        try { return Convert.ToInt32(v, CultureInfo.InvariantCulture) == 1 ? "on" : "off"; }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { return "not reported"; }
    }

    /// <summary>
    /// Describes the TPM from the optional TPM namespace; no instance, or a failed query, gives
    /// "not present".
    /// </summary>
    private string TpmText()
    {
        var tpm = One(TpmNs, "SELECT * FROM Win32_Tpm", null);
        if (tpm == null)
        {
            return "not present";
        }
        // Only the text before the first comma of SpecVersion is kept as the version.
        var version = (S(tpm, "SpecVersion") ?? "").Split(',')[0].Trim();
        // Enabled and disabled come from IsEnabled_InitialValue; activated is added only when
        // true.
        var text = Join(version.Length > 0 ? "version " + version : null,
                        S(tpm, "ManufacturerIdTxt"),
                        B(tpm, "IsEnabled_InitialValue") == true ? "enabled" : B(tpm, "IsEnabled_InitialValue") == false ? "disabled" : null,
                        B(tpm, "IsActivated_InitialValue") == true ? "activated" : null);
        // When the TPM object exists but reports none of these fields, "present" is returned.
        return text.Length == 0 ? "present" : text;
    }

    /// <summary>
    /// Treats a first battery with BatteryStatus 1, the code BatteryStatus names Discharging, as
    /// running on battery, and every other state as AC.
    /// </summary>
    private string PowerSource()
    {
        // This text matches the Prefetch entry, so the call hits the cache; only the first battery
        // is checked.
        var battery = Query(CimV2, "SELECT * FROM Win32_Battery").FirstOrDefault();
        if (battery == null)
        {
            return "AC line (no battery present)";
        }
        return U(battery, "BatteryStatus") == 1 ? "battery" : "AC line";
    }

    // ---- registry ----

    private static object? RegValue(string path, string name)
    {
        // Reads a value under HKEY_LOCAL_MACHINE; a missing key or value gives null.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(name);
        }
        catch { return null; }
    }

    /// <summary>
    /// Converts whatever type the registry returned with ToString.
    /// </summary>
    private static string? RegString(string path, string name) => RegValue(path, name)?.ToString();

    /// <summary>
    /// Checks whether the current Windows identity is in the Administrators role; any failure
    /// counts as not elevated.
    /// </summary>
    private static bool IsElevated()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Holds one Storage Spaces disk with its values already formatted for display, plus raw keys
    /// for MatchPhysical.
    /// </summary>
    private sealed class PhysicalDisk
    {
        public string? Serial;
        public string? FriendlyName;
        public string? MediaType;
        public string? BusType;
        public string? Health;
        public string? Spindle;
        public string? PowerOnHours;
        public string? Wear;
        public string? Temperature;
        public string? ReadErrors;
        public string? WriteErrors;
        /// <summary>
        /// Kept as a raw number only for the size step of MatchPhysical; 0 means unknown and is
        /// never matched.
        /// </summary>
        public ulong Size;
    }
}
