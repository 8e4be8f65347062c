using QRCoder;

namespace Auth;

/// <summary>Dessine un QR code en PNG (bibliothèque QRCoder).</summary>
public static class QrCodeGenerator
{
    /// <summary>Le PNG du QR code du texte, <c>null</c> pour un texte vide.</summary>
    public static byte[]? Png(string texte)
    {
        if (string.IsNullOrEmpty(texte))
        {
            return null;
        }

        using var generateur = new QRCodeGenerator();
        using QRCodeData donnees = generateur.CreateQrCode(texte, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(donnees).GetGraphic(8);
    }
}
