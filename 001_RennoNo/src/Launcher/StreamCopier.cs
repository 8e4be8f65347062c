/*
 * Copies one stream into another in 81920-byte chunks, re-arming an inactivity timer before every
 * read, refusing data past an optional byte cap and reporting the running total after each write.
 * IsTransientFailure sorts exceptions into those worth retrying, including the
 * StalledTransferException that CopyAsync throws when a read stalls. ReleaseKinds checks a
 * manifest's kind against the software asking, as UpdateService does before it downloads through
 * CopyAsync with the manifest size as the cap.
 */
using System.Runtime.CompilerServices;
using Localization;
using Resources;

namespace Launcher;

public static class StreamCopier
{
    private const int TailleTamponOctets = 81920;

    public static async Task<long> CopyAsync(Stream source, Stream destination, TimeSpan inactivityTimeout, long? maxBytes, Action<long>? onProgress, TimeProvider? timeProvider, CancellationToken cancelToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(timeProvider);
        using CancellationTokenSource detectionInactivite = new CancellationTokenSource(Timeout.InfiniteTimeSpan, timeProvider);
        using CancellationTokenSource jetonFusionne = CancellationTokenSource.CreateLinkedTokenSource(detectionInactivite.Token, cancelToken);
        byte[] buffer = new byte[TailleTamponOctets];
        long copies = 0L;
        while (true)
        {
            // The timer is re-armed before each read, so the timeout bounds every single read
            // rather than the whole copy: with 30 s, a read idle for 31 s fails even after hours
            // of steady transfer.
            detectionInactivite.CancelAfter(inactivityTimeout);
            int nombreOctetsLus;
            try
            {
                nombreOctetsLus = await source.ReadAsync(buffer, jetonFusionne.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception exception) when ((exception is OperationCanceledException || exception is IOException) && detectionInactivite.IsCancellationRequested && !cancelToken.IsCancellationRequested)
            {
                throw new StalledTransferException(inactivityTimeout, copies, exception);
            }
            if (nombreOctetsLus == 0)
            {
                return copies;
            }
            if (maxBytes.HasValue)
            {
                long plafond = maxBytes.GetValueOrDefault();
                // The cap is checked before writing, so extra bytes never reach the destination:
                // with a cap of 100, 90 bytes copied and 20 read gives 110 > 100 and throws, while
                // reaching exactly 100 is accepted.
                if (copies + nombreOctetsLus > plafond)
                {
                    Journal journal = Journal.Courant;
                    DefaultInterpolatedStringHandler message = new DefaultInterpolatedStringHandler(72, 2);
                    message.AppendLiteral("Le corps reçu dépasse la longueur annoncée: ");
                    message.AppendFormatted(copies + nombreOctetsLus);
                    message.AppendLiteral(" > ");
                    message.AppendFormatted(plafond);
                    message.AppendLiteral(" octet(s).");
                    journal.Signaler(message.ToStringAndClear(), null);
                    throw new InvalidDataException(Localizer.Translate("Le corps reçu est plus long que la charge utile annoncée par HTTP."));
                }
            }
            // The write takes only the caller's token, so the inactivity timer can interrupt reads
            // but never a write.
            await destination.WriteAsync(buffer.AsMemory(0, nombreOctetsLus), cancelToken).ConfigureAwait(continueOnCapturedContext: false);
            copies += nombreOctetsLus;
            onProgress?.Invoke(copies);
        }
    }

    public static bool IsTransientFailure(Exception exception)
    {
        if (exception is StalledTransferException) return true;
        if (exception is TimeoutException) return true;
        switch (exception)
        {
            case System.Net.Http.HttpRequestException httpRequestException:
                {
                    // No status code means the request failed before any response arrived, and
                    // this is treated as retryable.
                    if (!httpRequestException.StatusCode.HasValue)
                    {
                        return true;
                    }
                    int codeEtat = (int)httpRequestException.StatusCode.Value;
                    // Server errors, request timeout and too many requests are retryable: 503 or
                    // 429 gives true, while 404 gives false.
                    return codeEtat >= 500 || codeEtat == 408 || codeEtat == 429;
                }
            case System.Net.Http.HttpIOException:
                return true;
            case IOException iOException when iOException.InnerException is System.Net.Sockets.SocketException or System.Net.Http.HttpIOException:
                return true;
            default:
                return false;
        }
    }
}

public sealed class StalledTransferException : IOException
{
    public StalledTransferException()
        : base(Localizer.Translate(StringTable.mI()))
    {
    }

    public StalledTransferException(string message)
        : base(message)
    {
    }

    public StalledTransferException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public StalledTransferException(TimeSpan inactivite, long octetsRecus, Exception innerException)
        : base(Localizer.TranslateFormat(StringTable.mi(), new object[2] { (long)Math.Round(inactivite.TotalSeconds), octetsRecus }), innerException)
    {
    }
}

public static class ReleaseKinds
{
    public const string LauncherKind = "launcher";

    public const string GameKind = "game";

    /// <summary>
    /// A release without a kind matches any software; otherwise the match is exact and
    /// case-sensitive, so "Launcher" does not match "launcher".
    /// </summary>
    public static bool MatchesKind(string? releaseKind, string software)
    {
        if (releaseKind == null)
        {
            return true;
        }
        return string.Equals(releaseKind, software, StringComparison.Ordinal);
    }
}
