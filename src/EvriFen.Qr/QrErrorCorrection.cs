namespace EvriFen.Qr;

/// <summary>The error correction level a QR Code was made with, from about 7 % (L) to 30 % (H) recoverable.</summary>
public enum QrErrorCorrection
{
    L,
    M,
    Q,
    H,
}
