using System.Text.Json.Serialization;

namespace CyreDor.QuizBee;

/// <summary>
/// The message types that QuizBeeProtocol reads and writes on the phone link. Names are written as
/// declared, like the replies QuizBeeWindow serializes itself, and read without regard to case.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(QuizBeeRequest))]
[JsonSerializable(typeof(QuizBeeReply))]
internal sealed partial class QuizBeeJsonContext : JsonSerializerContext
{
}
