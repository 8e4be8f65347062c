/*
 * Describes one release as an immutable record whose properties map to camel-case JSON names
 * through System.Text.Json attributes. The constructor and Deconstruct handle the same eight
 * values in the same order, so positional creation and deconstruction match. Kind sits outside
 * both and is filled only through its init accessor, for example by an object initializer, a with
 * expression or deserialization.
 */
namespace Launcher;

public sealed record ReleaseInfo
{
    /// <summary>
    /// As the only public constructor, it is the one System.Text.Json uses when deserializing,
    /// matching each parameter to the property of the same name; Kind is then set afterward through
    /// its init accessor.
    /// </summary>
    public ReleaseInfo(
        string Version,
        string Channel,
        string Filename,
        string Sha256,
        long SizeBytes,
        string ExecutablePath,
        string ReleaseNotes,
        bool IsMandatory)
    {
        this.Version = Version;
        this.Channel = Channel;
        this.Filename = Filename;
        this.Sha256 = Sha256;
        this.SizeBytes = SizeBytes;
        this.ExecutablePath = ExecutablePath;
        this.ReleaseNotes = ReleaseNotes;
        this.IsMandatory = IsMandatory;
    }

    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string Channel { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("filename")]
    public string Filename { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("executablePath")]
    public string ExecutablePath { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("isMandatory")]
    public bool IsMandatory { get; init; }

    /// <summary>
    /// The constructor never sets it, so it stays null unless given a value through init.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("kind")]
    public string Kind { get; init; }

    /// <summary>
    /// Returns the eight constructor values in constructor order, so deconstruction mirrors
    /// construction; Kind is not among them.
    /// </summary>
    public void Deconstruct(
        out string Version,
        out string Channel,
        out string Filename,
        out string Sha256,
        out long SizeBytes,
        out string ExecutablePath,
        out string ReleaseNotes,
        out bool IsMandatory)
    {
        Version = this.Version;
        Channel = this.Channel;
        Filename = this.Filename;
        Sha256 = this.Sha256;
        SizeBytes = this.SizeBytes;
        ExecutablePath = this.ExecutablePath;
        ReleaseNotes = this.ReleaseNotes;
        IsMandatory = this.IsMandatory;
    }
}
