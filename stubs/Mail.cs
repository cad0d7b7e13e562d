// Stands in for the Dart.PowerTCP.Mail library, which no registry serves: only the members that
// msgdetach's Form1 uses, with the parsing of mail handed to MimeKit.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using MimeKit;

namespace Dart.PowerTCP.Mail
{
	/// <summary>A component on the form that sends nothing; it only holds its settings.</summary>
	public class Smtp : Component
	{
		public Smtp(IContainer container)
		{
			container.Add(this);
		}

		public object Editor { get; set; }
		public string HelloName { get; set; }
		public string MailFrom { get; set; }
	}

	/// <summary>A mail message read from a stream; throws where the stream holds no message.</summary>
	public class MessageStream
	{
		public MessageParts Parts { get; } = new MessageParts();
		// Named parts marked as attachments; every other single part stays in Parts.Simple.
		public List<AttachmentStream> Attachments { get; } = new List<AttachmentStream>();

		public MessageStream(Stream stream)
		{
			foreach (MimeEntity entity in MimeMessage.Load(stream).BodyParts)
			{
				AttachmentStream part = new AttachmentStream(entity);
				if (entity.IsAttachment && part.FileName.Length > 0)
					Attachments.Add(part);
				else
					Parts.Simple.Add(part);
			}
		}
	}

	public class MessageParts
	{
		public List<MessagePartStream> Simple { get; } = new List<MessagePartStream>();
	}

	public class MessagePartStream
	{
		/// <summary>The media type alone, e.g. "image/png".</summary>
		public string ContentType { get; }
		/// <summary>The Content-Disposition file name, else the Content-Type name, else "".</summary>
		public string FileName { get; }
		/// <summary>The decoded body; for an embedded message, that message's bytes.</summary>
		public MemoryStream Content { get; } = new MemoryStream();

		internal MessagePartStream(MimeEntity entity)
		{
			ContentType = entity.ContentType.MimeType;
			FileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? "";
			if (entity is MessagePart message)
				message.Message?.WriteTo(Content);
			else
				((MimePart)entity).Content?.DecodeTo(Content);
		}
	}

	public class AttachmentStream : MessagePartStream
	{
		internal AttachmentStream(MimeEntity entity) : base(entity)
		{
		}

		public void Save(string path)
		{
			File.WriteAllBytes(path, Content.ToArray());
		}
	}
}
