using System;

namespace RennoNo.Controls.Rendara;

/// <summary>
/// Comment les images de l’emblème se succèdent, sans le rendu.
///
/// Le geste dure un quart de seconde et la respiration huit secondes et
/// quatre dixièmes.
///
/// Le repos ne s’envoie pas : une fois le souffle arrêté et la phase revenue
/// à zéro, la partition ne demande plus d’images.
/// </summary>
public sealed class PartitionDeLEmblemeDuRendara
{
    public const double PeriodeDuSouffle = 8.4;
    public const double AmplitudeDuSouffle = 0.3;
    public const double ResserrementDuSouffle = 0.04;
    public const double MonteeDuSurvol = 0.25;

    public const int ImagesDuSouffle = 12;
    public const int ImagesDuSurvol = 30;
    public const int ImagesDuPassage = 30;

    /// <summary>
    /// La coulée d’un aspect à l’autre se fait entre ces deux instants du
    /// passage, en secondes.
    /// </summary>
    public const double DebutDuPassage = 0.20;
    public const double FinDuPassage = 0.60;

    /// <summary>
    /// La fin de l’arrivée de l’invitation : l’onde et le souffle partent de là.
    /// </summary>
    public const double FinDeLArrivee = 1.0;

    public const double PeriodeDeLInvitation = 4.2;
    public const int NombreDOndes = 3;
    public const double DureeDeLOnde = 1.4;
    public const int ImagesDeLOnde = 30;
    public const double FinDuMoment = 10.8;

    private const double PasMaximal = 0.1;

    public bool Respire { get; set; }

    /// <summary>
    /// Le pointeur est sur l’emblème : le dessin monte vers le survol.
    /// </summary>
    public bool Survole { get; set; }

    /// <summary>
    /// Le dosage du survol, de 0 au repos à 1 au geste plein.
    /// </summary>
    public double Survol => _survol;

    /// <summary>
    /// Le survol adouci, en courbe en S.
    /// </summary>
    public double SurvolAdouci => _survol * _survol * (3 - 2 * _survol);

    public double Souffle => _invitation ? 0 : Respiration;

    /// <summary>
    /// Le moment est venu de montrer que l’emblème vit. Faux au repos normal.
    /// </summary>
    public bool Invitation => _invitation;

    /// <summary>
    /// Le temps écoulé depuis le début de l’invitation. Zéro hors invitation.
    /// </summary>
    public double TempsDeLInvitation => _invitation ? _tempsDeLInvitation : 0;

    /// <summary>
    /// L’éclat, de 0 hors invitation à 1 : il monte après le début du
    /// passage jusqu’à la fin de l’arrivée, atténué par la respiration, et ne
    /// descend jamais sous le survol adouci.
    /// </summary>
    public double Eclat
    {
        get
        {
            if (!_invitation) return 0;
            double montee = Math.Clamp((_tempsDeLInvitation - DebutDuPassage)
                / (FinDeLArrivee - DebutDuPassage), 0, 1);
            return Math.Max((1 - Math.Pow(1 - montee, 3)) * (1 - Respiration), SurvolAdouci);
        }
    }

    /// <summary>
    /// L’onde qui envoie l’éclat le long du glyphe, dans 0..1 ; -1 quand
    /// elle se tait. Elle part à la fin de l’arrivée et revient à chaque
    /// période d’invitation, <see cref="NombreDOndes"/> fois au plus.
    /// </summary>
    public double Onde
    {
        get
        {
            if (!_invitation || _fige || _tempsDeLInvitation < FinDeLArrivee) return -1;
            double decompte = _tempsDeLInvitation - FinDeLArrivee;
            double tour = Math.Floor(decompte / PeriodeDeLInvitation);
            if (tour >= NombreDOndes) return -1;
            double front = (decompte - tour * PeriodeDeLInvitation) / DureeDeLOnde;
            return front < 1 ? front : -1;
        }
    }

    private double Respiration => (1 - Math.Cos(Math.Tau * _phase)) / 2;

    /// <summary>
    /// Une coulée d’un aspect à l’autre est en cours.
    /// </summary>
    public bool EnPassage => _tempsDuPassage < FinDuPassage;

    /// <summary>
    /// L’aspect d’où vient le passage. D’où il va, les aspects le disent.
    /// </summary>
    public AspectDuLogo PassageDepuis => _passageDepuis;

    /// <summary>
    /// L’avancée du passage, de 0 au départ à 1 à l’arrivée, en courbe en S.
    /// </summary>
    public double Passage
    {
        get
        {
            double entrant = Math.Clamp((_tempsDuPassage - DebutDuPassage)
                / (FinDuPassage - DebutDuPassage), 0, 1);
            return entrant * entrant * (3 - 2 * entrant);
        }
    }

    /// <summary>
    /// Commence la coulée depuis l’aspect donné.
    /// </summary>
    public void CommencerLePassage(AspectDuLogo depuis)
    {
        _passageDepuis = depuis;
        _tempsDuPassage = 0;
        // Depuis Grise, l’invitation repart du début.
        if (depuis == AspectDuLogo.Grise)
        {
            _invitation = true;
            _tempsDeLInvitation = 0;
            _phase = 0;
        }
    }

    /// <summary>
    /// Met fin au passage.
    /// </summary>
    public void ArreterLePassage() => _tempsDuPassage = double.PositiveInfinity;

    /// <summary>
    /// Met fin à l’invitation ; le souffle repart de sa première phase.
    /// </summary>
    public void ArreterLInvitation()
    {
        if (_invitation)
        {
            _invitation = false;
            _phase = 0;
        }
    }

    /// <summary>
    /// Porte l’invitation en cours à la fin de son moment, sans onde à
    /// venir, et remet la phase à zéro.
    /// </summary>
    public void PoserLInvitation()
    {
        if (_invitation)
        {
            _tempsDeLInvitation = Math.Max(_tempsDeLInvitation, FinDuMoment);
            _phase = 0;
        }
    }

    /// <summary>
    /// Le rythme dont le dessin de l’instant a besoin : plein pendant le
    /// geste, le passage et l’arrivée ou l’onde de l’invitation, celui du
    /// souffle pendant le reste de l’invitation et la respiration, et zéro
    /// au repos.
    /// </summary>
    public int ImagesParSecondeVoulues()
    {
        if (Math.Abs(_survol - Cible) > 1e-9) return ImagesDuSurvol;
        if (EnPassage) return ImagesDuPassage;
        if (_invitation && (_tempsDeLInvitation < FinDeLArrivee || Onde >= 0)) return ImagesDeLOnde;
        if (_invitation && _tempsDeLInvitation < FinDuMoment) return ImagesDuSouffle;
        if (!Respire && _phase <= 0) return 0;
        return ImagesDuSouffle;
    }

    /// <summary>
    /// Fait avancer la partition jusqu’à l’instant donné, en secondes ; un
    /// pas trop long est borné.
    /// </summary>
    public void Avancer(double maintenant)
    {
        double ecart = double.IsNaN(_dernier) ? 0 : maintenant - _dernier;
        double pas = Math.Clamp(ecart, 0, PasMaximal);
        _dernier = maintenant;
        _fige = false;
        double cible = Cible;
        double montee = pas / MonteeDuSurvol;
        _survol = cible > _survol ? Math.Min(cible, _survol + montee) : Math.Max(cible, _survol - montee);
        if (EnPassage) _tempsDuPassage += pas;
        bool fin = !_invitation || _tempsDeLInvitation >= FinDeLArrivee;
        if (_invitation) _tempsDeLInvitation += pas;
        // Pendant l’invitation, le souffle suit la période de l’invitation,
        // plus courte que celle du repos.
        double duree = _invitation ? PeriodeDeLInvitation : PeriodeDuSouffle;
        bool respire = Respire & fin;
        if (respire || _phase > 0)
        {
            double phase = _phase + pas / duree;
            if (phase >= 1)
            {
                // Un cycle fini reboucle tant que l’on respire, sinon la
                // phase s’arrête à zéro.
                phase = respire ? phase % 1 : 0;
            }
            _phase = phase;
        }
    }

    /// <summary>
    /// Fige la partition dans l’état visé, sans geste ni passage en cours ;
    /// définitive, elle porte aussi l’invitation à la fin de son moment.
    /// </summary>
    public void Figer(bool definitif = false)
    {
        _survol = Cible;
        _phase = 0;
        _dernier = double.NaN;
        _fige = true;
        ArreterLePassage();
        if (definitif) PoserLInvitation();
    }

    private double Cible => Survole ? 1 : 0;

    private double _survol;
    private double _phase;
    private double _dernier = double.NaN;

    private AspectDuLogo _passageDepuis;
    private double _tempsDuPassage = double.PositiveInfinity;
    private bool _invitation;
    private double _tempsDeLInvitation;
    private bool _fige; // figée jusqu’au prochain Avancer
}
