using System;

namespace Auth
{
    /// <summary>
    /// Un texte accepté : son identifiant, la version et l'empreinte exactes tels qu'ils ont été montrés, et
    /// l'instant de l'acceptation. La comparaison porte sur les trois, jamais sur le nom de document seul.
    /// </summary>
    public sealed record AcceptedText(string Id, string Version, string Empreinte, DateTimeOffset AcceptedAt, string Langue);
}
