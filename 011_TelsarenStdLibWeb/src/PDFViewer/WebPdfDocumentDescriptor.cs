/*
 * Immutable description of a stored PDF: id, file name, size, hash.
 */
namespace Telsaren.StdLib.Web.PDFViewer;

public sealed record WebPdfDocumentDescriptor(string DocumentId, string FileName, long ByteLength, string Sha256);
