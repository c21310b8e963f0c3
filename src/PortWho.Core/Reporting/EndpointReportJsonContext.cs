using System.Text.Json.Serialization;

namespace PortWho.Core.Reporting
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(EndpointReport))]
    internal sealed partial class EndpointReportJsonContext : JsonSerializerContext
    {
    }
}
