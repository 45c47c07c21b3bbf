using CY.Veri;

namespace CY.Arayuz;

/// <summary>Masaüstü arayüzüyle çalışan sektör uzantılarının tabanı.</summary>
public abstract class ArayuzSektoru : Sektor
{
}
