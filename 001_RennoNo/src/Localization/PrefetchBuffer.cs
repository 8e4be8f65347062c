using Launcher.Core;

namespace Localization;

/// <summary>Buffer circulaire mono float PCM, une seule mémoire préallouée.</summary>
public sealed class PrefetchBuffer : IDisposable
{
    private readonly IAudioReader source;
    private readonly float[] tampon;
    private readonly int avance;
    private int depart;
    private int restants;
    private bool elimine;

    /// <summary>Crée le buffer d’un morceau, alimenté depuis sa source.</summary>
    public PrefetchBuffer(TrackRef morceau, IAudioReader source, int avance, int blocMax)
    {
        ArgumentNullException.ThrowIfNull(morceau);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(avance);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blocMax);
        Morceau = morceau;
        this.source = source;
        this.avance = avance;
        tampon = new float[avance + blocMax];
    }

    /// <summary>Morceau porté par ce buffer.</summary>
    public TrackRef Morceau { get; }

    /// <summary>Vrai quand la source a été épuisée.</summary>
    public bool SourceEpuisee { get; private set; }

    /// <summary>Dernière erreur rencontrée par la source, si présente.</summary>
    public Exception? Erreur { get; private set; }

    /// <summary>Nombre d'échantillons mono encore disponibles.</summary>
    public int Restants => restants;

    /// <summary>Vrai quand la source est épuisée et le buffer vide.</summary>
    public bool EstFinie => SourceEpuisee && restants == 0;

    /// <summary>Quantité d’échantillons mono déjà décodés par la source.</summary>
    public long EchantillonsDecodes { get; private set; }

    /// <summary>Remplit le buffer jusqu’à l’avance demandée ou la capacité du cadre.</summary>
    public void Prefill(int echantillonsMinimum)
    {
        if (elimine)
        {
            return;
        }

        var avanceCible = Math.Min(tampon.Length, echantillonsMinimum + avance);
        AlimenterVers(avanceCible);
    }

    /// <summary>Copie des échantillons mono dans la cible et avance le curseur.</summary>
    public int Read(float[] cible, int departCible, int demandes)
    {
        ArgumentNullException.ThrowIfNull(cible);
        if (elimine)
        {
            return 0;
        }

        Prefill(demandes);
        var aFournir = Math.Min(demandes, restants);
        var premierMorceau = Math.Min(aFournir, tampon.Length - depart);
        Array.Copy(tampon, depart, cible, departCible, premierMorceau);
        if (aFournir > premierMorceau)
        {
            Array.Copy(tampon, 0, cible, departCible + premierMorceau, aFournir - premierMorceau);
        }

        depart = (depart + aFournir) % tampon.Length;
        restants -= aFournir;
        return aFournir;
    }

    /// <summary>Libère la source audio sans risque de double élimination.</summary>
    public void Dispose()
    {
        if (elimine)
        {
            return;
        }
        elimine = true;
        source.Dispose();
    }

    private void AlimenterVers(int cible)
    {
        while (!SourceEpuisee && restants < cible)
        {
            var ecriture = (depart + restants) % tampon.Length;
            var longueurDemandee = Math.Min(cible - restants, (ecriture >= depart ? tampon.Length : depart) - ecriture);
            int decodes;
            try
            {
                decodes = source.ReadSamples(tampon, ecriture, longueurDemandee);
            }
            catch (Exception ex)
            {
                Erreur = ex;
                decodes = 0;
            }

            if (decodes <= 0)
            {
                SourceEpuisee = true;
                return;
            }

            restants += decodes;
            EchantillonsDecodes += decodes;
        }
    }
}
