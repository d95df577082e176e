/*
 * Builds the drive service for programs without a dependency-injection host, such as the CLI:
 * the same DriveService with the same seven SMART providers, in the order the App registers them.
 */
using DiskGuard.Hardware.Smart;
using Microsoft.Extensions.Logging.Abstractions;

namespace DiskGuard.Hardware;

public static class HardwareFactory
{
    public static IDriveService CreateDriveService() => new DriveService(
        [
            new NvmeSmartProvider(),
            new AtaSmartProvider(),
            new SatSmartProvider(),
            new RealtekNvmeBridgeProvider(),
            new AsmediaNvmeBridgeProvider(),
            new JMicronAtaBridgeProvider(),
            new WmiSmartProvider(),
        ],
        NullLogger<DriveService>.Instance);
}
