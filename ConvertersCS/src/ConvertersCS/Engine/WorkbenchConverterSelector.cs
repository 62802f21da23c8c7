/*
 * Routes a request to the stationary or continuous converter by instrument, turning exceptions
 * other than cancellation into a failed result.
 */
using ConvertersCS.Model;

namespace ConvertersCS.Engine;

public sealed class WorkbenchConverterSelector : IRalnevanConverter
{
    public EngineResult Convert(EngineRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            return request.Instrument == EngineInstrument.StationaryInstrument
                ? WorkbenchStationData.Run(request.InputPath, cancellationToken)
                : WorkbenchContinuousData.Run(request.InputPath, request.Instrument, request.InstrumentTypeName, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a failure result.
            throw;
        }
        catch (Exception ex)
        {
            return EngineResult.Fail(ex.Message);
        }
    }
}
