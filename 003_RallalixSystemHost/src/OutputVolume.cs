/*
 * Reads and sets the master volume and mute state of an audio output endpoint through the Windows
 * Core Audio API, on a 0–100 scale. Read uses the default multimedia render device, while Write
 * targets a device by ID and returns the state read back after the change.
 */
using NAudio.CoreAudioApi;

namespace Rallalix.SystemHost;

internal readonly record struct OutputVolumeState(string DeviceId, double Volume, bool Muted);

internal static class SystemOutputVolume
{
    public static OutputVolumeState Read()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        return Current(device);
    }

    public static OutputVolumeState Write(string deviceId, double volume, bool muted)
    {
        // Volume runs 0–100, so 50 becomes scalar 0.5; NaN and infinities are rejected.
        if (!double.IsFinite(volume) || volume < 0 || volume > 100) throw new ArgumentOutOfRangeException(nameof(volume));
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(deviceId);
        if (device.DataFlow != DataFlow.Render || device.State != DeviceState.Active) throw new InvalidOperationException("OUTPUT_VOLUME_UNAVAILABLE");
        device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(volume / 100);
        device.AudioEndpointVolume.Mute = muted;
        return Current(device);
    }

    private static OutputVolumeState Current(MMDevice device) =>
        new(device.ID, device.AudioEndpointVolume.MasterVolumeLevelScalar * 100, device.AudioEndpointVolume.Mute);
}
