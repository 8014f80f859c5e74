using System.IO;
using MimeKit;

namespace CalvoRia.Pgp.Mail
{
    /// <summary>
    /// An attachment of an email message: its file name, MIME type and decoded content (an attached
    /// email is its whole message).
    /// </summary>
    public class Attachment
    {
        public Attachment(MimeEntity entity)
        {
            FileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
            ContentType = entity.ContentType.MimeType;

            using (var data = new MemoryStream())
            {
                if (entity is MessagePart)
                    (entity as MessagePart).Message.WriteTo(data);
                else
                    (entity as MimePart).Content.DecodeTo(data);
                Data = data.ToArray();
            }
        }

        public string FileName { get; private set; }

        public string ContentType { get; private set; }

        public byte[] Data { get; private set; }
    }
}
