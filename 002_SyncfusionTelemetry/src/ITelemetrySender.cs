/*
 * Declares an internal asynchronous contract that takes a TelemetryBatch and a cancellation token.
 */
namespace Syncfusion.Telemetry
{
    internal interface ITelemetrySender
    {
        System.Threading.Tasks.Task SendAsync(TelemetryBatch batch, System.Threading.CancellationToken cancellationToken);
    }
}
