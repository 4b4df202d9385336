/*
 * Keeps a running monthly tally of local-first reasoning decisions in one JSON file, stored as a
 * LocalSpend record. Record reads the stored tally, adds one step's counts, tokens and seconds,
 * and writes the whole record back. Read returns an empty tally when the file is missing,
 * unreadable, or stamped with another month, so totals start over when the month changes. One lock
 * per ledger instance serializes these reads and writes.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Relay.Core.Contracts;

namespace Relay.Reasoning;

/// <summary>Local-first spending for a month; the local half of <see cref="ReasoningSpend"/>.</summary>
public sealed record LocalSpend(
    string Month,
    int Decided,
    int Escalated,
    int InputTokens,
    int OutputTokens,
    double Seconds)
{
    public static LocalSpend Empty(string month) => new(month, 0, 0, 0, 0, 0);

    public int Total => Decided + Escalated;

    /// <summary>
    /// Zero steps gives 0 rather than dividing by zero; 3 decided and 1 escalated gives 0.75.
    /// </summary>
    public double LocalShare => Total == 0 ? 0 : (double)Decided / Total;

    /// <summary>
    /// What the locally decided steps would have cost on the cloud model, at
    /// its average cost per call.
    /// </summary>
    public decimal Saved(ReasoningSpend cloud) =>
        cloud.Calls == 0 ? 0 : Decided * (cloud.CostUsd / cloud.Calls);
}

/// <summary>
/// Read and record local-first spending, started over each month.
///
/// <para>Local spending is priced at $0 and measured in tokens and
/// seconds.</para>
/// </summary>
public sealed class LocalReasoningLedger
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private readonly string path;
    private readonly TimeProvider timeProvider;
    private readonly object sync = new();

    public LocalReasoningLedger(string? path = null, TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // With no path given, the ledger lives under the user's local application data folder.
        this.path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Relay",
            "local-reasoning-usage.json");
    }

    /// <summary>
    /// The month is taken in UTC as a "yyyy-MM" key, so it rolls over at UTC midnight, not local
    /// midnight.
    /// </summary>
    public string CurrentMonth => timeProvider.GetUtcNow().ToString("yyyy-MM", CultureInfo.InvariantCulture);

    public LocalSpend Read()
    {
        var month = CurrentMonth;

        lock (sync)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return LocalSpend.Empty(month);
                }

                var stored = JsonSerializer.Deserialize<LocalSpend>(File.ReadAllText(path), SerializerOptions);

                // A record from an earlier month is ignored here, and the next Record overwrites
                // it.
                return stored is not null && string.Equals(stored.Month, month, StringComparison.Ordinal)
                    ? stored
                    : LocalSpend.Empty(month);
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                // An unreadable file counts as an empty month, so recording carries on from zero.
                return LocalSpend.Empty(month);
            }
        }
    }

    /// <summary>Adds one step to this month's count and returns the new total.</summary>
    public LocalSpend Record(bool keptLocal, int inputTokens, int outputTokens, double seconds)
    {
        lock (sync)
        {
            // Read takes the same lock again; C# locks are reentrant on one thread, so this does
            // not deadlock.
            var current = Read();

            var updated = current with
            {
                Decided = current.Decided + (keptLocal ? 1 : 0),
                Escalated = current.Escalated + (keptLocal ? 0 : 1),
                InputTokens = current.InputTokens + inputTokens,
                OutputTokens = current.OutputTokens + outputTokens,
                Seconds = current.Seconds + seconds
            };

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // If the write fails, the error is swallowed and the updated totals are still
                // returned, but they are not kept.
                AtomicFile.Write(path, JsonSerializer.Serialize(updated, SerializerOptions));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }

            return updated;
        }
    }
}
