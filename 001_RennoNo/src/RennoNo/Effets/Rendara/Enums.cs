namespace RennoNo.Effets.Rendara;

public enum EcranDuRendara {
    TableauDeBord,
    Connexion,
    Code,
}

public enum EtatDeLAnneau {
    Piste,
    Chrono,
    Allume,
}
