/*
 * Positional record pairing captured bytes with a blur flag, content type and file extension.
 */
namespace TimeTrack.Core.Interfaces;

public record ScreenCaptureResult(byte[] Bytes, bool IsBlurred, string ContentType, string FileExtension);
