namespace Syncfusion.Telemetry
{
    /// <summary>
    /// A batch of telemetry that an ITelemetrySender sends
    /// </summary>
    internal sealed class TelemetryBatch
    {
    }
}
