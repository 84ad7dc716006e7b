// Stand-in for the maker's B3.CQRS.Core libraries (not served by any registry here): the user
// defined event, the event store interface, and an in-memory event store.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace B3.CQRS.Core.Base
{
    public class UserDefinedEvent
    {
        public Guid AggregateID { get; set; }

        public string? EventName { get; set; }

        public IDictionary<string, object>? UserData { get; set; }

        public string? CreatedBy { get; set; }

        public DateTime Created { get; set; }
    }
}

namespace B3.CQRS.Core.EventStore
{
    public interface IEventStore
    {
        Task SaveEventsFor<T>(Guid aggregateID, string tenantCode, IEnumerable<T> events, CancellationToken cancellationToken);

        Task<T[]> GetEventsFor<T>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Keeps each aggregate's events per tenant as JSON, so every read hands out fresh copies, as
    /// events read anew from storage would be.
    /// </summary>
    public class InMemoryEventStore : IEventStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new PlainValueConverter() } };

        private readonly ConcurrentDictionary<(Guid, string), List<string>> _events = new();

        public Task SaveEventsFor<T>(Guid aggregateID, string tenantCode, IEnumerable<T> events, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var stored = _events.GetOrAdd((aggregateID, tenantCode), _ => new List<string>());
            lock (stored)
            {
                stored.AddRange(events.Select(e => JsonSerializer.Serialize(e, JsonOptions)));
            }
            return Task.CompletedTask;
        }

        public Task<T[]> GetEventsFor<T>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_events.TryGetValue((aggregateID, tenantCode), out var stored))
            {
                return Task.FromResult(Array.Empty<T>());
            }
            lock (stored)
            {
                return Task.FromResult(stored.Select(json => JsonSerializer.Deserialize<T>(json, JsonOptions)!).ToArray());
            }
        }

        /// <summary>
        /// Reads values stored as object back as strings, numbers, booleans, dictionaries and
        /// lists rather than JSON elements.
        /// </summary>
        private sealed class PlainValueConverter : JsonConverter<object>
        {
            public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString(),
                JsonTokenType.Number => reader.TryGetInt64(out var whole) ? whole : reader.GetDouble(),
                JsonTokenType.True => true,
                JsonTokenType.False => false,
                JsonTokenType.StartObject => JsonSerializer.Deserialize<Dictionary<string, object>>(ref reader, options),
                JsonTokenType.StartArray => JsonSerializer.Deserialize<List<object>>(ref reader, options),
                _ => throw new JsonException($"Unexpected {reader.TokenType}"),
            };

            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
