using System;

namespace InternetFailover.Status;

/// <summary>
/// Point-in-time health of the USB receivers and their decoders.
/// </summary>
internal sealed record UsbHealthSnapshot(
    DateTimeOffset ObservedAtUtc,
    string Assessment,
    bool SharedHub,
    int DecoderProcesses,
    UsbReceiverDeviceHealth[] Devices);

/// <summary>
/// Per-receiver entry in a snapshot; DriverMissing defaults to false when not supplied.
/// </summary>
internal sealed record UsbReceiverDeviceHealth(
    string ReceiverKey,
    string Product,
    string Manufacturer,
    string Role,
    bool Present,
    string HubId,
    int Transitions,
    DateTimeOffset LastChangeUtc,
    long StableSeconds,
    bool DriverMissing = false);
