namespace Zenrono.HardwareAgent.Core;

/// <summary>Die Hardwaretest-Maschine aus der Kernel-Befehlszeile und die Nummer des Prüfauftrags.</summary>
public sealed record HwTestParameter(Uri Server, string Auftrag);
