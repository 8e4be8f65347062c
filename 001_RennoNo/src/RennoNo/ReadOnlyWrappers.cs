using System.Collections.ObjectModel;

/// <summary>Une liste donnée en lecture seule, sans copie.</summary>
internal sealed class ListReadOnlyWrapper<T> : ReadOnlyCollection<T>
{
    public ListReadOnlyWrapper(List<T> liste) : base(liste)
    {
    }
}

/// <summary>Un tableau donné en lecture seule, sans copie.</summary>
internal sealed class ReadOnlyWrapper<T> : ReadOnlyCollection<T>
{
    public ReadOnlyWrapper(T[] tableau) : base(tableau)
    {
    }
}
