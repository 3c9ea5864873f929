namespace EvroNex.Viewer.Net;

/// <summary>Kaydedilmiş bir anahtarın tuz, tur ve anahtar değerleri.</summary>
public sealed record KayitliAnahtar(string Tuz, int Tur, string Anahtar);
