namespace M2UI.Core.Client;

/// <summary>Recusa de uma gravação: o que foi recusado, a decisão e o conselho ao operador.</summary>
public sealed class SaveRejectedException(string what, string decision, string advice)
    : Exception($"{what}: {decision}\n{advice}");
