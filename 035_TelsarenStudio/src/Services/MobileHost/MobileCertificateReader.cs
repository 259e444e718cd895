using System.Text;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Which Apple team a profile's developer certificate names, read from the
/// certificate's DER syntax itself: it is the organizational unit
/// (OID 2.5.4.11) of its subject.
///
/// A certificate that does not parse as that syntax has no recognised team —
/// never taken as a guess at an identifier substring.
/// Pure, in the manner of <see cref="MobileTargetParsers"/>.
/// </summary>
internal static class MobileCertificateReader
{
    /// <summary>id-at-organizationalUnitName, <c>2.5.4.11</c>.</summary>
    private static readonly byte[] TeamOid = [0x55, 0x04, 0x0B];

    /// <summary>
    /// The first organizational-unit value of the certificate's subject, or <c>null</c>
    /// when the DER does not carry one. A truncated or otherwise non-conforming
    /// certificate yields <c>null</c>.
    /// </summary>
    internal static string? ReadTeam(byte[] certificate)
    {
        try
        {
            // Every read below indexes the array directly or through AsSpan and GetString; running
            // past its end throws IndexOutOfRangeException or ArgumentOutOfRangeException, which the
            // catches turn into null.
            var position = 0;
            // Certificate: the syntax opens with SEQUENCE { tbsCertificate, ... }.
            if (!EnterSequence(certificate, ref position, out _)) return null;
            // TBSCertificate: version is the optional [0] tag, then serial, signature,
            // issuer and validity precede the subject sequence.
            if (!EnterSequence(certificate, ref position, out _)) return null;
            // The optional [0] version wrapper is skipped whole when it is present.
            if (PeekTag(certificate, position) == 0xA0)
            {
                position++;
                var length = ReadLength(certificate, ref position);
                position += length;
            }
            SkipElement(certificate, ref position); // serialNumber
            SkipElement(certificate, ref position); // signature algorithm
            SkipElement(certificate, ref position); // issuer
            SkipElement(certificate, ref position); // validity
            if (!EnterSequence(certificate, ref position, out var subjectEnd)) return null;

            while (position < subjectEnd)
            {
                // One SET per RelativeDistinguishedName of the RDNSequence.
                if (certificate[position++] != 0x31 || !TryReadLength(certificate, ref position, out var setLength))
                    return null;
                // The end is clamped to the subject so an overstated SET length cannot reach past
                // it.
                var setEnd = Math.Min(subjectEnd, position + setLength);
                while (position < setEnd)
                {
                    if (!EnterSequence(certificate, ref position, out var attributeEnd)) return null;
                    if (certificate[position++] != 0x06 || !TryReadLength(certificate, ref position, out var oidLength))
                        return null;
                    var isTeamOid = oidLength == TeamOid.Length
                        && certificate.AsSpan(position, oidLength).SequenceEqual(TeamOid);
                    position += oidLength;

                    var valueTag = certificate[position++];
                    if (!TryReadLength(certificate, ref position, out var valueLength)) return null;
                    // Only the string types listed are accepted; an OU in any other encoding is
                    // skipped. All three are decoded as UTF-8, which is valid for the ASCII-range
                    // types.
                    if (isTeamOid
                        && valueTag is 0x0C /* UTF8String */ or 0x13 /* PrintableString */ or 0x16 /* IA5String */)
                        return Encoding.UTF8.GetString(certificate, position, valueLength);
                    position += valueLength;

                    // An AttributeTypeAndValue is exactly the two elements read above;
                    // anything trailing inside it makes the certificate non-conforming.
                    if (position != attributeEnd) return null;
                }
                // This realigns on the SET boundary even if the attributes inside stopped short of
                // it.
                position = setEnd;
            }
            return null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static bool EnterSequence(byte[] source, ref int position, out int end)
    {
        end = position;
        // end defaults to position on failure, so callers never read an uninitialised end.
        if (source[position++] != 0x30 || !TryReadLength(source, ref position, out var length)) return false;
        // The end is clamped to the array length, so a declared length that runs past the data
        // ends the loop instead of reading beyond it.
        end = Math.Min(source.Length, position + length);
        return true;
    }

    private static void SkipElement(byte[] source, ref int position)
    {
        position++; // tag
        var length = ReadLength(source, ref position);
        position += length;
    }

    private static int PeekTag(byte[] source, int position) => source[position];

    private static int ReadLength(byte[] source, ref int position)
    {
        if (!TryReadLength(source, ref position, out var length)) throw new IndexOutOfRangeException();
        return length;
    }

    private static bool TryReadLength(byte[] source, ref int position, out int length)
    {
        length = 0;
        var first = source[position++];
        if (first < 0x80)
        {
            length = first;
            return true;
        }
        var octets = first & 0x7F;
        // Indefinite form (0x80), lengths over four octets and a four-octet length that overflows
        // int into a negative value are refused.
        if (octets > 4 || octets == 0) return false; // definite form only, four octets at most
        length = 0;
        for (var octet = 0; octet < octets; octet++)
            length = (length << 8) | source[position++];
        return length >= 0;
    }
}
