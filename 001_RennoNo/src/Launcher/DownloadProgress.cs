/*
 * Carries received and total byte counts and derives a completion fraction and percent from them.
 */
namespace Launcher;

public readonly record struct DownloadProgress(long BytesReceived, long TotalBytes)
{
    public long BytesReceived { get; init; } = BytesReceived;

    public long TotalBytes { get; init; } = TotalBytes;

    /// <summary>
    /// A total of zero or less yields 0 instead of dividing by zero; Percent truncates, so 999 of
    /// 1000 bytes gives 99.
    /// </summary>
    public double Ratio => this.TotalBytes <= 0L ? 0.0 : (double)this.BytesReceived / this.TotalBytes;

    public int Percent => (int)(this.Ratio * 100.0);
}
