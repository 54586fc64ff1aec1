namespace Peltato.Core.Realtime;

/// <summary>
/// One <c>postgres_changes</c> entry of a channel's <c>phx_join</c> config: which change
/// <see cref="Event"/> (<c>INSERT</c>, <c>UPDATE</c>, <c>DELETE</c> or <c>*</c>) on which
/// <see cref="Schema"/>.<see cref="Table"/>, optionally narrowed by a PostgREST-style
/// <see cref="Filter"/> such as <c>user_id=eq.&lt;id&gt;</c>.
/// </summary>
public sealed record PostgresChangeSpec(string Event, string Schema, string Table, string? Filter = null);
