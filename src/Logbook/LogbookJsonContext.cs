using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace qrvCAT.Logbook;

// Source-generated serializer context so Native AOT publish never has to
// invoke the reflection-based serializer (which would fail trimming).
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(List<QsoEntry>))]
internal partial class LogbookJsonContext : JsonSerializerContext
{
}
