namespace Relay.Core.Contracts;

/// <summary>Why a model's provider could not answer.</summary>
public enum ProviderTrouble
{
    ProviderOffline
}

/// <summary>A model's provider could not answer; the message says so in plain words.</summary>
public sealed class ProviderNotReadyException(ProviderTrouble trouble, string message) : Exception(message)
{
    public ProviderTrouble Trouble { get; } = trouble;
}
