/*
 * Maps exceptions from HTTP calls, sockets, JSON parsing and the API client onto a NatureDeLEchec
 * value, then turns that value, or a known API error code, into a localized text.
 * ClassifyException is the hub: GetUserMessage, GetDisplayMessage, IsRetryable and logging all
 * call it, and it looks into inner exceptions when the outer type says little. Each nature has two
 * texts, a short summary and a longer detail. GetUserMessage pairs server-code texts with
 * summaries, while GetDisplayMessage pairs a smaller set of codes with details. The LogAnd
 * variants write a warning with the context and nature before building the same text.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Auth;
using Launcher.Core;
using Localization;
using RennoNo.Services;
using Resources;

namespace Launcher;

/// <summary>
/// Classe les échecs réseau et serveur et produit les messages affichés à la personne.
/// </summary>
public static class ErrorClassifier
{
    /// <summary>
    /// Cap on a cached, translatable exception message shown by GetDisplayMessage for unclassified
    /// failures.
    /// </summary>
    public const int MaxDetailLength = 120;
    /// <summary>
    /// Cap on server-supplied detail after NormalizeDetail collapses its whitespace; longer text is
    /// cut and given a suffix.
    /// </summary>
    private const int MaxServerDetailLength = 520;

    /// <summary>
    /// The first matching case wins, so an HttpIOException is labelled before the IOException cases
    /// below inspect inner exceptions. Anything unmatched is Inattendue.
    /// </summary>
    public static NatureDeLEchec ClassifyException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        switch (exception)
        {
            case TimeoutException:
                return NatureDeLEchec.DelaiDepasse;
            // This case also covers TaskCanceledException. HttpClient reports its own timeout as a
            // cancellation wrapping a TimeoutException, which is told apart here from a plain
            // cancel.
            case OperationCanceledException annule:
                return annule.InnerException is TimeoutException
                    ? NatureDeLEchec.DelaiDepasse
                    : NatureDeLEchec.ConnexionInterrompue;
            case HttpRequestException requete:
                // A status code means the server answered, so the code decides. Without one, the
                // failure happened before any response, and the inner exceptions or
                // HttpRequestError are used instead.
                return requete.StatusCode is HttpStatusCode statut
                    ? ClassifyHttpStatus(statut)
                    : ClassifyRequestError(requete);
            case StalledTransferException:
                return NatureDeLEchec.ConnexionInterrompue;
            case HttpIOException:
                return NatureDeLEchec.ConnexionInterrompue;
            case JsonException:
                return NatureDeLEchec.ReponseIllisible;
            case WrappedErrorException enveloppe:
                // A wrapper takes its inner exception's nature when that nature is known. A
                // missing or unclassifiable inner exception leaves it as an unreadable response
                // rather than Inattendue.
                if (enveloppe.InnerException is Exception interne && ClassifyException(interne) != NatureDeLEchec.Inattendue)
                {
                    return ClassifyException(interne);
                }
                return NatureDeLEchec.ReponseIllisible;
            case SocketException socket:
                return ClassifySocketError(socket.SocketErrorCode);
            // An IOException alone gives no nature; only a socket error or an HttpIOException
            // underneath it does, otherwise it falls to the default.
            case IOException io when io.InnerException is SocketException socketInterne:
                return ClassifySocketError(socketInterne.SocketErrorCode);
            case IOException io when io.InnerException is HttpIOException:
                return NatureDeLEchec.ConnexionInterrompue;
            default:
                return NatureDeLEchec.Inattendue;
        }
    }

    public static string GetUserMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        // A recognised API error code gives the most specific text; otherwise the summary for the
        // classified nature is used.
        return GetServerErrorMessage(exception) ?? GetNatureSummary(ClassifyException(exception));
    }

    public static string LogAndDescribe(Exception exception, string contexte)
    {
        Log(exception, contexte);
        return GetUserMessage(exception);
    }

    /// <summary>
    /// Short text per nature; natures without an entry, including Inattendue, use the final
    /// fallback text.
    /// </summary>
    public static string GetNatureSummary(NatureDeLEchec nature)
    {
        return nature switch
        {
            NatureDeLEchec.HorsLigne => Localizer.Translate(StringTable.StringSlot1158()),
            NatureDeLEchec.ServeurInjoignable => Localizer.Translate(StringTable.StringSlot1159()),
            NatureDeLEchec.ServeurIndisponible => Localizer.Translate(StringTable.StringSlot1160()),
            NatureDeLEchec.DelaiDepasse => Localizer.Translate(StringTable.StringSlot1161()),
            NatureDeLEchec.ConnexionInterrompue => Localizer.Translate(StringTable.StringSlot1162()),
            NatureDeLEchec.ConnexionSecuriseeImpossible => Localizer.Translate(StringTable.StringSlot1163()),
            NatureDeLEchec.TropDEssais => Localizer.Translate(StringTable.StringSlot1164()),
            NatureDeLEchec.ReponseIllisible => Localizer.Translate(StringTable.StringSlot1165()),
            NatureDeLEchec.SessionExpiree => Localizer.Translate(StringTable.StringSlot1166()),
            NatureDeLEchec.Refus => Localizer.Translate(StringTable.StringSlot1167()),
            _ => Localizer.Translate(StringTable.StringSlot1168()),
        };
    }

    public static string GetDisplayMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        // Only the codes handled by GetAuthErrorMessage are checked here, unlike GetUserMessage;
        // other API codes fall back to the nature detail.
        string? message = GetAuthErrorMessage(exception);
        if (message != null)
        {
            return message;
        }

        NatureDeLEchec nature = ClassifyException(exception);
        // An unclassified exception whose message already has a translation is shown as that
        // translation, cut to MaxDetailLength. Otherwise the generic detail text is shown, so
        // untranslated exception text does not reach the display.
        if (nature == NatureDeLEchec.Inattendue && Localizer.IsCached(exception.Message))
        {
            return Localizer.TranslateTruncated(exception.Message, MaxDetailLength);
        }
        return GetNatureDetail(nature);
    }

    public static string LogAndGetDisplayMessage(Exception exception, string contexte)
    {
        Log(exception, contexte);
        return GetDisplayMessage(exception);
    }

    /// <summary>
    /// Longer companion to GetNatureSummary with the same keys; GetAuthErrorMessage reuses some of
    /// these texts, so server codes and natures read alike.
    /// </summary>
    public static string GetNatureDetail(NatureDeLEchec nature)
    {
        return nature switch
        {
            NatureDeLEchec.HorsLigne => Localizer.Translate(StringTable.StringSlot1169()),
            NatureDeLEchec.ServeurInjoignable => Localizer.Translate(StringTable.StringSlot1170()),
            NatureDeLEchec.ServeurIndisponible => Localizer.Translate(StringTable.StringSlot1171()),
            NatureDeLEchec.DelaiDepasse => Localizer.Translate(StringTable.StringSlot1172()),
            NatureDeLEchec.ConnexionInterrompue => Localizer.Translate(StringTable.StringSlot1173()),
            NatureDeLEchec.ConnexionSecuriseeImpossible => Localizer.Translate(StringTable.StringSlot1174()),
            NatureDeLEchec.TropDEssais => Localizer.Translate(StringTable.StringSlot1175()),
            NatureDeLEchec.ReponseIllisible => Localizer.Translate(StringTable.StringSlot1176()),
            NatureDeLEchec.SessionExpiree => Localizer.Translate(StringTable.StringSlot1177()),
            NatureDeLEchec.Refus => Localizer.Translate(StringTable.StringSlot1178()),
            _ => Localizer.Translate(StringTable.StringSlot1179()),
        };
    }

    /// <summary>
    /// Examples: 504 gives DelaiDepasse and 503 gives ServeurIndisponible. Anything under 400, such
    /// as 302 or 200, gives ReponseIllisible. 401 gives SessionExpiree, 408 DelaiDepasse and 429
    /// TropDEssais, while 403 or 404 fall to Refus.
    /// </summary>
    public static NatureDeLEchec ClassifyHttpStatus(HttpStatusCode statut)
    {
        int code = (int)statut;
        if (code >= 500)
        {
            return code == 504 ? NatureDeLEchec.DelaiDepasse : NatureDeLEchec.ServeurIndisponible;
        }
        if (code < 400)
        {
            return NatureDeLEchec.ReponseIllisible;
        }

        return code switch
        {
            401 => NatureDeLEchec.SessionExpiree,
            408 => NatureDeLEchec.DelaiDepasse,
            429 => NatureDeLEchec.TropDEssais,
            _ => NatureDeLEchec.Refus,
        };
    }

    /// <summary>
    /// Returns null for anything other than an ApiException with a recognised code, so callers can
    /// fall back to classification. IsRetryable also treats a non-null result as proof that the
    /// code is recognised.
    /// </summary>
    public static string? GetServerErrorMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        if (exception is not ApiException erreur)
        {
            return null;
        }

        string? code = erreur.Code;
        if (code == null)
        {
            return null;
        }

        if (code == StringTable.StringSlot1180())
        {
            return Localizer.Translate(StringTable.StringSlot1198());
        }
        if (code == StringTable.StringSlot1181())
        {
            return Localizer.Translate(StringTable.StringSlot1205());
        }
        if (code == StringTable.StringSlot1182())
        {
            return Localizer.Translate(StringTable.StringSlot1199());
        }
        // The only code whose text embeds server detail: usable detail selects the format that
        // takes it, otherwise a format without it is used.
        if (code == StringTable.StringSlot1183())
        {
            string? detail = NormalizeDetail(erreur.Detail);
            return detail != null
                ? Localizer.TranslateFormat(StringTable.StringSlot1202(), new object[] { detail, StringTable.StringSlot1201() })
                : Localizer.TranslateFormat(StringTable.StringSlot1200(), new object[] { StringTable.StringSlot1201() });
        }
        if (code == StringTable.StringSlot1184())
        {
            return Localizer.Translate(StringTable.StringSlot1203());
        }
        // These three codes reuse the SessionExpiree summary text, just as StringSlot1195 further
        // on reuses the TropDEssais summary, so the wording matches the corresponding natures.
        if (code == StringTable.StringSlot1185() || code == StringTable.StringSlot1190() || code == StringTable.StringSlot1193())
        {
            return Localizer.Translate(StringTable.StringSlot1166());
        }
        if (code == StringTable.StringSlot1189())
        {
            return Localizer.Translate(StringTable.StringSlot1208());
        }
        if (code == StringTable.StringSlot1192())
        {
            return Localizer.Translate(StringTable.StringSlot1209());
        }
        if (code == StringTable.StringSlot1195())
        {
            return Localizer.Translate(StringTable.StringSlot1164());
        }
        if (code == StringTable.StringSlot1196())
        {
            return Localizer.Translate(StringTable.StringSlot1211());
        }
        if (code == StringTable.StringSlot1186())
        {
            return Localizer.Translate(StringTable.StringSlot1204());
        }
        if (code == StringTable.StringSlot1187())
        {
            return Localizer.Translate(StringTable.StringSlot1206());
        }
        if (code == StringTable.StringSlot1188())
        {
            return Localizer.Translate(StringTable.StringSlot1207());
        }
        if (code == StringTable.StringSlot1191())
        {
            return Localizer.Translate(StringTable.StringSlot795());
        }
        if (code == StringTable.StringSlot1194())
        {
            return Localizer.Translate(StringTable.StringSlot1210());
        }
        if (code == StringTable.StringSlot1197())
        {
            return Localizer.Translate(StringTable.StringSlot1212());
        }
        return null;
    }

    /// <summary>
    /// Narrower than GetServerErrorMessage: only these codes get a message, and they use the
    /// detail-level texts. Any other exception or code yields null.
    /// </summary>
    public static string? GetAuthErrorMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        if (exception is not ApiException erreur)
        {
            return null;
        }

        string? code = erreur.Code;
        if (code == StringTable.StringSlot1183())
        {
            string? detail = NormalizeDetail(erreur.Detail);
            return detail != null
                ? Localizer.TranslateFormat(StringTable.StringSlot1214(), new object[] { detail, StringTable.StringSlot1201() })
                : Localizer.TranslateFormat(StringTable.StringSlot1213(), new object[] { StringTable.StringSlot1201() });
        }
        if (code == StringTable.StringSlot1184())
        {
            return Localizer.Translate(StringTable.StringSlot1215());
        }
        if (code == StringTable.StringSlot1193() || code == StringTable.StringSlot1190() || code == StringTable.StringSlot1185())
        {
            return Localizer.Translate(StringTable.StringSlot1177());
        }
        if (code == StringTable.StringSlot1195())
        {
            return Localizer.Translate(StringTable.StringSlot1175());
        }
        return null;
    }

    public static bool IsRetryable(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        // For an API error with a recognised code, only StringSlot1195 and StringSlot1182 are
        // retryable. Unrecognised codes and other exceptions are retryable unless they classify as
        // SessionExpiree.
        if (exception is ApiException erreur)
        {
            string? code = erreur.Code;
            if (code != null && GetServerErrorMessage(exception) != null)
            {
                return code == StringTable.StringSlot1195() || code == StringTable.StringSlot1182();
            }
        }
        return ClassifyException(exception) != NatureDeLEchec.SessionExpiree;
    }

    public static bool IsSpecificServerCode(Exception exception)
    {
        // True only for an ApiException whose code equals StringSlot1180, the first code
        // GetServerErrorMessage tests.
        return exception is ApiException erreur && erreur.Code == StringTable.StringSlot1180();
    }

    /// <summary>
    /// Example: "  x\n\n  y " becomes "x y". Null, whitespace-only input, or input that is only the
    /// stripped prefix, returns null; 600 characters after collapsing become the first 520 plus the
    /// suffix.
    /// </summary>
    private static string? NormalizeDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        string texte = detail.Trim();
        if (texte.StartsWith(StringTable.StringSlot1216(), StringComparison.Ordinal))
        {
            texte = texte.Substring(StringTable.StringSlot1216().Length).Trim();
        }

        // Splitting with a null separator breaks on any whitespace character, so runs of tabs,
        // newlines and spaces collapse to one space.
        texte = string.Join(' ', texte.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (texte.Length == 0)
        {
            return null;
        }
        if (texte.Length <= MaxServerDetailLength)
        {
            return texte;
        }
        return string.Concat(texte.Substring(0, MaxServerDetailLength), StringTable.StringSlot949());
    }

    private static NatureDeLEchec ClassifyRequestError(HttpRequestException requete)
    {
        // The first SocketException anywhere in the inner chain wins over the HttpRequestError
        // category.
        for (Exception? interne = requete.InnerException; interne != null; interne = interne.InnerException)
        {
            if (interne is SocketException socket)
            {
                return ClassifySocketError(socket.SocketErrorCode);
            }
        }

        // Without a socket error the HttpRequestError category decides; anything not listed here,
        // such as Unknown, counts as an interrupted connection.
        return requete.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => NatureDeLEchec.ServeurInjoignable,
            HttpRequestError.ConnectionError => NatureDeLEchec.ServeurIndisponible,
            HttpRequestError.SecureConnectionError => NatureDeLEchec.ConnexionSecuriseeImpossible,
            HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse => NatureDeLEchec.ReponseIllisible,
            _ => NatureDeLEchec.ConnexionInterrompue,
        };
    }

    private static NatureDeLEchec ClassifySocketError(SocketError erreur)
    {
        // Network failures mean the machine is offline, unreachable or unresolvable hosts mean the
        // server cannot be found, and refusals mean it is down. Other codes, such as
        // ConnectionReset, fall to ConnexionInterrompue.
        return erreur switch
        {
            SocketError.NetworkDown or SocketError.NetworkUnreachable => NatureDeLEchec.HorsLigne,
            SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => NatureDeLEchec.ServeurInjoignable,
            SocketError.ConnectionRefused or SocketError.HostDown => NatureDeLEchec.ServeurIndisponible,
            SocketError.TimedOut => NatureDeLEchec.DelaiDepasse,
            _ => NatureDeLEchec.ConnexionInterrompue,
        };
    }

    private static void Log(Exception exception, string contexte)
    {
        ArgumentNullException.ThrowIfNull(exception, StringTable.StringSlot1111());
        ArgumentNullException.ThrowIfNull(contexte, StringTable.StringSlot1217());
        // The exception is passed along so the log keeps its details, with the classified nature
        // written next to the context.
        Logger.Courant.Warn($"{contexte}{StringTable.StringSlot1218()}{ClassifyException(exception)}{StringTable.StringSlot1219()}", exception);
    }
}
