/*
 * Declares the result, state and reason codes shared by the services. PanneauxDuTableau is the
 * only flag set; every other enum is a plain list whose first member is its zero default.
 */
using System;

namespace RennoNo.Services;

public enum CanalDuTicket {
    Argument,
    EntreeStandard,
}

public enum DefautDePreuve {
    CheminRelatif,
    Absente,
    Lien,
    TemoinAbsentOuEtranger,
}

/// <summary>
/// Inconnu is 0, so an unset agreement state reads as unknown rather than accepted.
/// </summary>
public enum EtatDeLAccord {
    Inconnu,
    AAccepter,
    Accepte,
}

public enum EtatDesCles {
    Transition,
    Epingle,
    Illisible,
}

public enum EtatDesNatives {
    SansEmpreintes,
    Conformes,
    Alterees,
}

public enum EtatDuDossier {
    ParDefaut,
    Valide,
    ARecreer,
    Introuvable,
    NonReconnu,
    Illisible,
}

/// <summary>
/// Ferme, Sature and Injoignable are 1 to 3 here, one higher than the same names in RaisonDuRepli,
/// so convert between the two by name rather than by cast.
/// </summary>
public enum EtatDuSupport {
    Ouvert,
    Ferme,
    Sature,
    Injoignable,
}

public enum FactionDuCompte {
    Inconnue,
    Federation,
    Pirates,
    Cyborgs,
}

public enum IssueDEffacement {
    Efface,
    Partiel,
    Refuse,
}

public enum IssueDeLAcceptation {
    Gardee,
    TexteChange,
    CaseManquante,
    Refusee,
    SessionExpiree,
    NonEnvoyee,
}

public enum IssueDeLInstallation {
    ChezLui,
    PasUnPaquet,
    DeveloppementSansInstanceIsolee,
    Installee,
    Relance,
    MiseAJour,
    Reparee,
    Echec,
}

public enum IssueDeReprise {
    Ouverte,
    AucuneSession,
    Refusee,
    ServeurInjoignable,
}

public enum IssueDeSignature {
    Valide,
    AucuneCleConnue,
    Invalide,
    Illisible,
}

public enum IssueDuChoix {
    Choisi,
    Retrouve,
    ParDefaut,
    Refuse,
}

public enum IssueDuRemplacement {
    NouvelleVersionLancee,
    RemplacementImpossible,
    EmpreinteFausse,
    LancementRefuse,
    NouvelleVersionArretee,
    /// <summary>
    /// Reussi is an alias with value 0, equal to NouvelleVersionLancee; a switch cannot list both
    /// as cases, and printing the value may show either name.
    /// </summary>
    Reussi = NouvelleVersionLancee,
}

/// <summary>
/// Inconnue is 0 here as in FactionDuCompte, so an unset account field reads as unknown.
/// </summary>
public enum MajoriteDuCompte {
    Inconnue,
    Mineur,
    Majeur,
}

/// <summary>
/// Members take implicit sequential values from 0, so inserting one renumbers every member after
/// it.
/// </summary>
public enum MotifDeRefus {
    Illisible,
    Reseau,
    Amovible,
    Lecteur,
    Format,
    Lien,
    LienDedans,
    Systeme,
    Synchronise,
    Launcher,
    LauncherDedans,
    DejaLa,
    TropLong,
    Admin,
    Existe,
    AncienDossier,
    Ecriture,
    Place,
    Installe,
    OperationEnCours,
    DossierIntrouvable,
    Etranger,
    JeuPerdu,
    Reglage,
}

public enum NatureDeLEchec {
    HorsLigne,
    ServeurInjoignable,
    ServeurIndisponible,
    DelaiDepasse,
    ConnexionInterrompue,
    ConnexionSecuriseeImpossible,
    TropDEssais,
    ReponseIllisible,
    SessionExpiree,
    Refus,
    Inattendue,
}

public enum NatureDeLIssue {
    Recue,
    Refusee,
    Fermee,
    TropDeMessages,
    Saturee,
    ErreurDuServeur,
    Injoignable,
    Autre,
}

public enum NatureDuBloc {
    Titre,
    Intertitre,
    Paragraphe,
    Puce,
}

public enum PageDuSite {
    MentionsLegales,
    Confidentialite,
    ConditionsDUtilisation,
    Boutique,
    AccordDesTesteurs,
}

/// <summary>
/// Panels are separate bits: Pilote with Journal is 3, all three together are 7, and None means no
/// panel.
/// </summary>
[Flags]
public enum PanneauxDuTableau {
    None = 0,
    Pilote = 1,
    Journal = 2,
    Gauche = 4,
}

public enum PlaceDuLauncher {
    ChezLui,
    Relais,
    Ailleurs,
}

public enum RaisonDuBlocage {
    JeuOuvert,
    EchangeAnnule,
    EchangeInacheve,
}

public enum RaisonDuRefusDEffacement {
    NomInterdit,
    RacineNonProuvee,
    LienDedans,
    TropDEntrees,
    InventaireIncomplet,
    HandleOuvert,
    ProcessusActif,
}

public enum ResultatCleAlpha {
    Acceptee,
    Inconnue,
    Expiree,
    Epuisee,
    DejaUtilisee,
    DejaDetenue,
    TropDEssais,
    AccesRetire,
    SessionExpiree,
    Refusee,
}

public enum SorteDeRacine {
    ParDefaut,
    Choisie,
}

public enum SuiteDuDemarrage {
    Poursuivre,
    RelancerApresReparation,
    Refuser,
}

public enum TypeDeLecteur {
    Fixe,
    Reseau,
    Amovible,
    Autre,
}

public enum VariableDEssai {
    DossierDeDonnees,
    CanalDuJeu,
    SansAutoMiseAJour,
    ExecutableDuJeu,
}
