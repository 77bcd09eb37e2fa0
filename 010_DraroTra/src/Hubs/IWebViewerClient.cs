using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraroTra.Hubs
{
    /// <summary>
    /// The calls that WebViewerHub makes on a connected web viewer.
    /// </summary>
    public interface IWebViewerClient
    {
        Task logMessage(string message);
        Task loadOptGltf(string modelId, string stage);
        Task downloadResults(string modelId, string outputFormat);
        Task showTimings(List<ProcessStepTiming> stepTimings);
        Task showError(string message);
    }
}
