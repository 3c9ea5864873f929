namespace EvroNex.Core;

/// <summary>Tarihli uyarı satırlarını standart hataya yazar.</summary>
public static class RxcLog
{
    public static void Warn(string text)
        => Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} UYARI: {text}");
}
