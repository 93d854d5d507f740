namespace DalraTix;

/// <summary>La tipografía de la marca (Segoe UI) por peso, como en el sitio.</summary>
public static class Fuentes
{
    /// <summary>Fuente nueva para el peso (400, 500, 600 o 700); la libera quien la pide.</summary>
    public static Font F(int peso, float tamaño) => peso switch
    {
        >= 700 => new Font("Segoe UI", tamaño, FontStyle.Bold),
        >= 500 => new Font("Segoe UI Semibold", tamaño),
        _ => new Font("Segoe UI", tamaño),
    };
}
