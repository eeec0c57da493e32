// Stand-in for fo-dicom's Dicom namespace (fo-dicom is not served): tags, UIDs, transfer syntaxes,
// a dataset read in implicit or explicit VR little endian (top-level elements) and a Part 10 file writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dicom;

public readonly record struct DicomTag(ushort Group, ushort Element)
{
    public static readonly DicomTag SOPInstanceUID = new(0x0008, 0x0018);
    public static readonly DicomTag PatientName = new(0x0010, 0x0010);
    public static readonly DicomTag PatientID = new(0x0010, 0x0020);
    public static readonly DicomTag StudyInstanceUID = new(0x0020, 0x000D);
    public static readonly DicomTag SeriesInstanceUID = new(0x0020, 0x000E);
}

public sealed record DicomUID(string UID)
{
    public static readonly DicomUID Verification = new("1.2.840.10008.1.1");

    /// <summary>
    /// Only Verification has a name here, and every other UID returns its UID string, whereas
    /// fo-dicom looks names up in its UID dictionary.
    /// </summary>
    public string Name => this == Verification ? "Verification SOP Class" : UID;
}

public sealed record DicomTransferSyntax(string UID)
{
    public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2");
    public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1");
    public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new("1.2.840.10008.1.2.1.99");
    public static readonly DicomTransferSyntax ExplicitVRBigEndian = new("1.2.840.10008.1.2.2");
    public static readonly DicomTransferSyntax JPEGProcess1 = new("1.2.840.10008.1.2.4.50");
    public static readonly DicomTransferSyntax JPEGProcess14 = new("1.2.840.10008.1.2.4.57");
    public static readonly DicomTransferSyntax JPEGProcess14SV1 = new("1.2.840.10008.1.2.4.70");
    public static readonly DicomTransferSyntax JPEG2000Lossless = new("1.2.840.10008.1.2.4.90");
    public static readonly DicomTransferSyntax JPEG2000Lossy = new("1.2.840.10008.1.2.4.91");
    public static readonly DicomTransferSyntax RLELossless = new("1.2.840.10008.1.2.5");
}

public class DicomDataset
{
    private static readonly HashSet<string> LongVrs = new() { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };
    private readonly Dictionary<DicomTag, byte[]> _elements = new();

    /// <summary>Reads the top-level elements; nested sequence items are stepped over.</summary>
    internal static DicomDataset Read(byte[] data, bool explicitVr)
    {
        var ds = new DicomDataset();
        int pos = 0, depth = 0;
        while (pos + 8 <= data.Length)
        {
            var tag = new DicomTag(BitConverter.ToUInt16(data, pos), BitConverter.ToUInt16(data, pos + 2));
            uint length;
            if (tag.Group == 0xFFFE || !explicitVr)
            {
                length = BitConverter.ToUInt32(data, pos + 4);
                pos += 8;
            }
            else if (LongVrs.Contains(Encoding.ASCII.GetString(data, pos + 4, 2)))
            {
                length = BitConverter.ToUInt32(data, pos + 8);
                pos += 12;
            }
            else
            {
                length = BitConverter.ToUInt16(data, pos + 6);
                pos += 8;
            }

            if (tag.Group == 0xFFFE && tag.Element != 0xE000) { depth--; continue; }  // item or sequence delimiter
            if (length == 0xFFFFFFFF) { depth++; continue; }                         // undefined length: step inside
            if (depth == 0 && tag.Group != 0xFFFE) ds._elements[tag] = data.AsSpan(pos, (int)length).ToArray();
            pos += (int)length;
        }
        return ds;
    }

    public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
    {
        if (!_elements.TryGetValue(tag, out var raw)) return defaultValue;
        // Only ushort and string are converted here, so any other T, or a ushort element shorter
        // than two bytes, yields the default value, where fo-dicom converts by the element's VR.
        object? value = typeof(T) == typeof(ushort) && raw.Length >= 2
            ? BitConverter.ToUInt16(raw, 0)
            : Encoding.ASCII.GetString(raw).Split('\\')[0].TrimEnd('\0', ' ');
        return value is T t && !Equals(value, "") ? t : defaultValue;
    }
}

public class DicomFile
{
    private readonly byte[] _raw;
    private readonly string _sopClassUid, _sopInstanceUid, _transferSyntaxUid;

    internal DicomFile(byte[] raw, string sopClassUid, string sopInstanceUid, DicomTransferSyntax syntax)
    {
        _raw = raw;
        _sopClassUid = sopClassUid;
        _sopInstanceUid = sopInstanceUid;
        _transferSyntaxUid = syntax.UID;
        // Explicit VR big endian and deflated data get an empty dataset in this stub, though
        // fo-dicom parses both; Save still writes the received bytes unchanged.
        var readable = syntax != DicomTransferSyntax.ExplicitVRBigEndian && syntax != DicomTransferSyntax.DeflatedExplicitVRLittleEndian;
        Dataset = readable ? DicomDataset.Read(raw, syntax != DicomTransferSyntax.ImplicitVRLittleEndian) : new DicomDataset();
    }

    public DicomDataset Dataset { get; }

    /// <summary>Writes a DICOM Part 10 file: preamble, DICM, file meta group, then the dataset as received.</summary>
    public void Save(string fileName)
    {
        var meta = new MemoryStream();
        WriteMeta(meta, 0x0001, "OB", new byte[] { 0, 1 });
        WriteMeta(meta, 0x0002, "UI", Uid(_sopClassUid));
        WriteMeta(meta, 0x0003, "UI", Uid(_sopInstanceUid));
        WriteMeta(meta, 0x0010, "UI", Uid(_transferSyntaxUid));
        WriteMeta(meta, 0x0012, "UI", Uid("1.2.826.0.1.3680043.10.1.1"));

        using var fs = File.Create(fileName);
        fs.Write(new byte[128]);
        fs.Write("DICM"u8);
        WriteMeta(fs, 0x0000, "UL", BitConverter.GetBytes((uint)meta.Length));
        meta.WriteTo(fs);
        fs.Write(_raw);
    }

    internal static byte[] Uid(string uid) => Encoding.ASCII.GetBytes(uid.Length % 2 == 0 ? uid : uid + "\0");

    private static void WriteMeta(Stream s, ushort element, string vr, byte[] value)
    {
        s.Write(BitConverter.GetBytes((ushort)0x0002));
        s.Write(BitConverter.GetBytes(element));
        s.Write(Encoding.ASCII.GetBytes(vr));
        if (vr == "OB") { s.Write(new byte[2]); s.Write(BitConverter.GetBytes((uint)value.Length)); }
        else s.Write(BitConverter.GetBytes((ushort)value.Length));
        s.Write(value);
    }
}
