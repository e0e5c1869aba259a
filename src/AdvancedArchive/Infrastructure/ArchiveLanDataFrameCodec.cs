/*
 * Frames messages on a stream as a four-byte length followed by the payload, keeping the payload
 * between 1 byte and MaxMessageBytes on both write and read.
 */
using Txt = talrorix.Localization.Strings;
using System; using System.IO;
namespace talrorix.AdvancedArchive.Infrastructure {
 public static class ArchiveLanDataFrameCodec {
  public const int MaxMessageBytes=1048576;
  /// <summary>
  /// The prefix comes from BitConverter, so it uses the machine's byte order. Flushing after each
  /// frame pushes it out before the caller waits for a reply.
  /// </summary>
  public static void WriteFrame(Stream destination,byte[] payload){ if(destination==null||!destination.CanWrite)throw new ArgumentException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.WritableStreamRequired"));if(payload==null||payload.Length<1||payload.Length>MaxMessageBytes)throw new InvalidDataException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.FrameLengthOutOfRange")); var length=BitConverter.GetBytes(payload.Length);destination.Write(length,0,4);destination.Write(payload,0,payload.Length);destination.Flush();}
  /// <summary>
  /// The length is checked before any allocation, so a prefix of 0 or 2,000,000 throws without
  /// allocating a buffer.
  /// </summary>
  public static byte[] ReadFrame(Stream source){ if(source==null||!source.CanRead)throw new ArgumentException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.ReadableStreamRequired"));int length=BitConverter.ToInt32(ReadExact(source,4),0);if(length<1||length>MaxMessageBytes)throw new InvalidDataException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.FrameLengthOutOfRange"));return ReadExact(source,length);} 
  /// <summary>
  /// Stream.Read may return fewer bytes than asked for, so this loops until count is filled. A
  /// return of zero means the peer closed before the frame ended.
  /// </summary>
  static byte[] ReadExact(Stream source,int count){var data=new byte[count];int offset=0;while(offset<count){int read=source.Read(data,offset,count-offset);if(read<=0)throw new EndOfStreamException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.ClosedMidFrame"));offset+=read;}return data;}
 }
}
