// Stand-in for fo-dicom's Dicom.Network (fo-dicom is not served): a storage SCP subset doing the real work
// of the DICOM upper layer: association, P-DATA reassembly, C-ECHO, C-STORE, release and abort.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Dicom.Log;

namespace Dicom.Network;

/// <summary>
/// Only two of fo-dicom's presentation context results exist here; fo-dicom also has user,
/// no-reason and abstract-syntax rejections.
/// </summary>
public enum DicomPresentationContextResult { Accept = 0, RejectTransferSyntaxesNotSupported = 4 }
public enum DicomAbortSource { ServiceUser = 0, ServiceProvider = 2 }
public enum DicomAbortReason { NotSpecified = 0 }

public interface INetworkStream { Stream AsStream(); }
public interface IDicomServer : IDisposable { }

public interface IDicomServiceProvider
{
    Task OnReceiveAssociationRequestAsync(DicomAssociation association);
    Task OnReceiveAssociationReleaseRequestAsync();
    void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
    void OnConnectionClosed(Exception exception);
}

public interface IDicomCEchoProvider : IDicomServiceProvider
{
    DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
}

public interface IDicomCStoreProvider : IDicomServiceProvider
{
    DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request);
    void OnCStoreRequestException(string tempFileName, Exception e);
}

public class DicomStatus
{
    public static readonly DicomStatus Success = new(0x0000);
    public static readonly DicomStatus ProcessingFailure = new(0x0110);
    private DicomStatus(ushort code) => Code = code;
    public ushort Code { get; }
}

public class DicomPresentationContext
{
    internal byte ID;
    internal List<DicomTransferSyntax> Proposed = new();
    internal DicomTransferSyntax? Accepted;
    public DicomUID AbstractSyntax { get; internal set; } = DicomUID.Verification;
    public DicomPresentationContextResult Result { get; private set; } = DicomPresentationContextResult.RejectTransferSyntaxesNotSupported;

    /// <summary>Accepts the first of the given syntaxes that the caller proposed.</summary>
    public void AcceptTransferSyntaxes(params DicomTransferSyntax[] syntaxes)
    {
        Accepted = syntaxes.FirstOrDefault(Proposed.Contains);
        Result = Accepted != null ? DicomPresentationContextResult.Accept : DicomPresentationContextResult.RejectTransferSyntaxesNotSupported;
    }
}

public class DicomAssociation
{
    internal byte[] AeFields = Array.Empty<byte>();
    public string CalledAE { get; internal set; } = "";
    public string CallingAE { get; internal set; } = "";
    public uint MaximumPDULength { get; internal set; }
    public List<DicomPresentationContext> PresentationContexts { get; } = new();
}

public class DicomRequest
{
    internal DicomRequest(DicomDataset command)
    {
        MessageID = command.GetSingleValueOrDefault<ushort>(new DicomTag(0, 0x0110), 0);
        CommandField = command.GetSingleValueOrDefault<ushort>(new DicomTag(0, 0x0100), 0);
        SOPClassUID = command.GetSingleValueOrDefault(new DicomTag(0, 0x0002), "");
        SOPInstanceUID = command.GetSingleValueOrDefault(new DicomTag(0, 0x1000), "");
    }
    public ushort MessageID { get; }
    internal ushort CommandField;
    internal string SOPClassUID, SOPInstanceUID;
    internal byte PresentationContextID;
}

public class DicomCEchoRequest : DicomRequest { internal DicomCEchoRequest(DicomDataset c) : base(c) { } }

public class DicomCStoreRequest : DicomRequest
{
    internal DicomCStoreRequest(DicomDataset c, DicomFile file) : base(c) => File = file;
    public DicomFile File { get; }
}

public abstract class DicomResponse(DicomRequest request, DicomStatus status)
{
    internal DicomRequest Request { get; } = request;
    internal DicomStatus Status { get; } = status;
}

public class DicomCEchoResponse(DicomRequest request, DicomStatus status) : DicomResponse(request, status);
public class DicomCStoreResponse(DicomRequest request, DicomStatus status) : DicomResponse(request, status);

public static class DicomServer
{
    /// <summary>Listens on the port and runs a T for each association.</summary>
    public static IDicomServer Create<T>(int port) where T : DicomService
    {
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        var log = LogManager.GetLogger("Dicom.Network");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }  // listener stopped
                var service = (T)Activator.CreateInstance(typeof(T), new Stream(client.GetStream()), Encoding.ASCII, log)!;
                _ = Task.Run(async () => { using (client) await service.RunAsync(); });
            }
        });
        return new Server(listener);
    }

    private sealed class Server(TcpListener listener) : IDicomServer
    {
        public void Dispose() => listener.Stop();
    }

    private sealed class Stream(NetworkStream stream) : INetworkStream
    {
        public System.IO.Stream AsStream() => stream;
    }
}

public abstract class DicomService
{
    private readonly Stream _stream;
    private readonly Logger _log;
    private DicomAssociation? _association;

    /// <summary>
    /// The fallback encoding is ignored in this stub; fo-dicom uses it to decode text when a
    /// dataset names no character set.
    /// </summary>
    protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
    {
        _stream = stream.AsStream();
        _log = log;
    }

    internal async Task RunAsync()
    {
        Exception? error = null;
        var command = new MemoryStream();
        var data = new MemoryStream();
        DicomDataset? pending = null;
        try
        {
            while (true)
            {
                var header = await ReadAsync(6);
                if (header == null) break;
                var body = await ReadAsync((int)BigEndian(header, 2, 4)) ?? throw new EndOfStreamException();
                switch (header[0])
                {
                    case 0x01:
                        await ((IDicomServiceProvider)this).OnReceiveAssociationRequestAsync(_association = ReadAssociation(body));
                        break;
                    case 0x04:
                        for (int pos = 0; pos < body.Length;)
                        {
                            int length = (int)BigEndian(body, pos, 4);
                            byte pcid = body[pos + 4], flags = body[pos + 5];
                            ((flags & 1) != 0 ? command : data).Write(body, pos + 6, length - 2);
                            pos += 4 + length;
                            if ((flags & 2) == 0) continue;  // more fragments follow
                            if ((flags & 1) != 0)
                            {
                                pending = DicomDataset.Read(command.ToArray(), false);
                                command.SetLength(0);
                                if (pending.GetSingleValueOrDefault<ushort>(new DicomTag(0, 0x0800), 0x0101) != 0x0101) continue;
                            }
                            if (pending != null) await DispatchAsync(pending, data.ToArray(), pcid);
                            data.SetLength(0);
                            pending = null;
                        }
                        break;
                    case 0x05:
                        await ((IDicomServiceProvider)this).OnReceiveAssociationReleaseRequestAsync();
                        break;
                    case 0x07:
                        ((IDicomServiceProvider)this).OnReceiveAbort((DicomAbortSource)body[2], (DicomAbortReason)body[3]);
                        return;
                }
            }
        }
        catch (Exception ex)
        {
            error = ex;
            _log.Log(LogLevel.Error, "DICOM connection error: {Error}", ex.Message);
        }
        finally
        {
            ((IDicomServiceProvider)this).OnConnectionClosed(error!);
        }
    }

    private async Task DispatchAsync(DicomDataset command, byte[] data, byte pcid)
    {
        DicomResponse response;
        // Any command other than C-ECHO is handled as a C-STORE here, while fo-dicom routes
        // C-FIND, C-MOVE, C-GET and others to their own provider interfaces.
        if (command.GetSingleValueOrDefault<ushort>(new DicomTag(0, 0x0100), 0) == 0x0030)
        {
            response = ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest(command));
        }
        else
        {
            var store = (IDicomCStoreProvider)this;
            var context = _association!.PresentationContexts.First(pc => pc.ID == pcid);
            var sopInstance = command.GetSingleValueOrDefault(new DicomTag(0, 0x1000), "");
            try
            {
                var file = new DicomFile(data, context.AbstractSyntax.UID, sopInstance, context.Accepted!);
                response = store.OnCStoreRequest(new DicomCStoreRequest(command, file));
            }
            catch (Exception ex)
            {
                // An empty temp file name is passed because this stub keeps received data in
                // memory and never writes it to a temp file, unlike fo-dicom.
                store.OnCStoreRequestException("", ex);
                response = new DicomCStoreResponse(new DicomRequest(command), DicomStatus.ProcessingFailure);
            }
        }

        // The response command, in implicit VR little endian, as one last command fragment
        var req = response.Request;
        var elements = new MemoryStream();
        Element(elements, 0x0002, DicomFile.Uid(req.SOPClassUID));
        Element(elements, 0x0100, BitConverter.GetBytes((ushort)(req.CommandField | 0x8000)));
        Element(elements, 0x0120, BitConverter.GetBytes(req.MessageID));
        Element(elements, 0x0800, BitConverter.GetBytes((ushort)0x0101));
        Element(elements, 0x0900, BitConverter.GetBytes(response.Status.Code));
        if (req.SOPInstanceUID.Length > 0) Element(elements, 0x1000, DicomFile.Uid(req.SOPInstanceUID));
        var pdv = new MemoryStream();
        Element(pdv, 0x0000, BitConverter.GetBytes((uint)elements.Length));
        elements.WriteTo(pdv);

        var body = new MemoryStream();
        body.Write(BigEndianBytes((uint)pdv.Length + 2, 4));
        body.WriteByte(pcid);
        body.WriteByte(0x03);
        pdv.WriteTo(body);
        // The whole response goes out as one PDU whatever MaximumPDULength the peer announced,
        // where fo-dicom splits PDVs to fit that limit.
        await WritePduAsync(0x04, body.ToArray());
    }

    private static DicomAssociation ReadAssociation(byte[] body)
    {
        var association = new DicomAssociation
        {
            AeFields = body[4..36],
            CalledAE = Encoding.ASCII.GetString(body, 4, 16).Trim(),
            CallingAE = Encoding.ASCII.GetString(body, 20, 16).Trim()
        };
        foreach (var (type, value) in Items(body, 68))
        {
            if (type == 0x20)
            {
                var pc = new DicomPresentationContext { ID = value[0] };
                foreach (var (subType, uid) in Items(value, 4))
                {
                    var text = Encoding.ASCII.GetString(uid).TrimEnd('\0');
                    if (subType == 0x30) pc.AbstractSyntax = new DicomUID(text);
                    else pc.Proposed.Add(new DicomTransferSyntax(text));
                }
                association.PresentationContexts.Add(pc);
            }
            else if (type == 0x50)
            {
                foreach (var (subType, sub) in Items(value, 0))
                    if (subType == 0x51) association.MaximumPDULength = BigEndian(sub, 0, 4);
            }
        }
        return association;
    }

    protected Task SendAssociationAcceptAsync(DicomAssociation association)
    {
        var body = new MemoryStream();
        body.Write(new byte[] { 0, 1, 0, 0 });
        body.Write(association.AeFields);
        body.Write(new byte[32]);
        Item(body, 0x10, Encoding.ASCII.GetBytes("1.2.840.10008.3.1.1.1"));
        foreach (var pc in association.PresentationContexts)
        {
            var syntax = (pc.Accepted ?? DicomTransferSyntax.ImplicitVRLittleEndian).UID;
            var value = new MemoryStream();
            value.Write(new byte[] { pc.ID, 0, (byte)pc.Result, 0 });
            Item(value, 0x40, Encoding.ASCII.GetBytes(syntax));
            Item(body, 0x21, value.ToArray());
        }
        var user = new MemoryStream();
        // A fixed 65536-byte maximum PDU length is offered here, whereas fo-dicom takes it from
        // its service options.
        Item(user, 0x51, BigEndianBytes(0x10000, 4));
        Item(user, 0x52, Encoding.ASCII.GetBytes("1.2.826.0.1.3680043.10.1.1"));
        Item(body, 0x50, user.ToArray());
        return WritePduAsync(0x02, body.ToArray());
    }

    protected Task SendAssociationReleaseResponseAsync() => WritePduAsync(0x06, new byte[4]);

    private async Task WritePduAsync(byte type, byte[] body)
    {
        await _stream.WriteAsync(new byte[] { type, 0 }.Concat(BigEndianBytes((uint)body.Length, 4)).Concat(body).ToArray());
    }

    private async Task<byte[]?> ReadAsync(int count)
    {
        var buffer = new byte[count];
        try { await _stream.ReadExactlyAsync(buffer); }
        catch (EndOfStreamException) { return null; }
        return buffer;
    }

    private static IEnumerable<(byte, byte[])> Items(byte[] data, int pos)
    {
        while (pos + 4 <= data.Length)
        {
            int length = (int)BigEndian(data, pos + 2, 2);
            yield return (data[pos], data[(pos + 4)..(pos + 4 + length)]);
            pos += 4 + length;
        }
    }

    private static void Item(Stream s, byte type, byte[] value)
    {
        s.Write(new byte[] { type, 0 });
        s.Write(BigEndianBytes((uint)value.Length, 2));
        s.Write(value);
    }

    private static void Element(Stream s, ushort element, byte[] value)
    {
        s.Write(BitConverter.GetBytes((ushort)0));
        s.Write(BitConverter.GetBytes(element));
        s.Write(BitConverter.GetBytes((uint)value.Length));
        s.Write(value);
    }

    private static uint BigEndian(byte[] data, int pos, int size)
    {
        uint value = 0;
        for (int i = 0; i < size; i++) value = (value << 8) | data[pos + i];
        return value;
    }

    private static byte[] BigEndianBytes(uint value, int size) =>
        Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();
}
