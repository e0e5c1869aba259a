/*
 * Encodes and decodes the request and response fields used by the LAN data host. Strings are a
 * 32-bit byte count followed by strict UTF-8; contexts, documents and mutation results are fixed
 * sequences of those strings and BinaryWriter primitives. Each Read method takes fields in exactly
 * the order its Write counterpart emits them, so both must change together.
 */
using Txt = talrorix.Localization.Strings;
using System; using System.IO; using System.Text; using talrorix.AdvancedArchive.Domain;
namespace talrorix.AdvancedArchive.Infrastructure {
 internal static class ArchiveLanDataWireCodec {
  /// <summary>
  /// The strict encoding has no byte order mark and throws on invalid UTF-8 instead of substituting
  /// characters.
  /// </summary>
  internal const int Magic=843336781, MaxStringBytes=262144; private static readonly Encoding StrictUtf8=new UTF8Encoding(false,true);
  /// <summary>
  /// Null is written as the localized empty-string value. The limit applies to encoded bytes, so
  /// 100,000 three-byte characters (300,000 bytes) fail.
  /// </summary>
  internal static void WriteString(BinaryWriter w,string value){ var bytes=StrictUtf8.GetBytes(value??Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.EmptyString")); if(bytes.Length>MaxStringBytes)throw new InvalidDataException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.StringTooLong")); w.Write(bytes.Length); w.Write(bytes); }
  /// <summary>
  /// A negative or oversized prefix is rejected before reading. ReadBytes returns fewer bytes at
  /// stream end, which is reported as truncation.
  /// </summary>
  internal static string ReadString(BinaryReader r){ int length=r.ReadInt32(); if(length<0||length>MaxStringBytes)throw new InvalidDataException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.InvalidStringLength")); var bytes=r.ReadBytes(length); if(bytes.Length!=length)throw new EndOfStreamException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.StringTruncated")); return StrictUtf8.GetString(bytes); }
  internal static void WriteContext(BinaryWriter w,ArchiveLanDataRequestContext c){ if(c==null)throw new ArgumentNullException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.ContextParameter")); WriteString(w,c.SessionToken);WriteString(w,c.OperationId);WriteString(w,c.OfficeId);WriteString(w,c.DeviceId); }
  /// <summary>
  /// The thumbprint comes from the TLS session, not from the request bytes, and SecurityContext
  /// starts null.
  /// </summary>
  internal static ArchiveLanDataRequestContext ReadContext(BinaryReader r,string certificateThumbprint){ return new ArchiveLanDataRequestContext{SessionToken=ReadString(r),OperationId=ReadString(r),OfficeId=ReadString(r),DeviceId=ReadString(r),CertificateThumbprint=certificateThumbprint,SecurityContext=null}; }
  internal static void WriteDocument(BinaryWriter w,ArchiveDocument d){ if(d==null)throw new ArgumentNullException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.DocumentParameter"));WriteString(w,d.Id);WriteString(w,d.StableSabtId);WriteString(w,d.CaseNumber);WriteString(w,d.SequenceNumber);WriteString(w,d.TemporaryNumber);WriteString(w,d.DocumentTypeCode);w.Write(d.DocumentTypeVersion);WriteString(w,d.Title);WriteString(w,d.DocumentDatePersian);WriteString(w,d.CaseDatePersian);w.Write(d.RevisionNumber); }
  /// <summary>
  /// Object initializers run in written order, so this reads fields in WriteDocument's order.
  /// </summary>
  internal static ArchiveDocument ReadDocument(BinaryReader r){ return new ArchiveDocument{Id=ReadString(r),StableSabtId=ReadString(r),CaseNumber=ReadString(r),SequenceNumber=ReadString(r),TemporaryNumber=ReadString(r),DocumentTypeCode=ReadString(r),DocumentTypeVersion=r.ReadInt32(),Title=ReadString(r),DocumentDatePersian=ReadString(r),CaseDatePersian=ReadString(r),RevisionNumber=r.ReadInt32()}; }
  internal static void WriteMutation(BinaryWriter w,ArchiveLanDataMutationResult x){w.Write(x.Applied);w.Write(x.DuplicateOperation);w.Write(x.Conflict);WriteString(w,x.EntityId);w.Write(x.RevisionNumber);WriteString(w,x.StatusCode);WriteString(w,x.ConflictId);}
  internal static ArchiveLanDataMutationResult ReadMutation(BinaryReader r){return new ArchiveLanDataMutationResult{Applied=r.ReadBoolean(),DuplicateOperation=r.ReadBoolean(),Conflict=r.ReadBoolean(),EntityId=ReadString(r),RevisionNumber=r.ReadInt32(),StatusCode=ReadString(r),ConflictId=ReadString(r)};}
 }
}
