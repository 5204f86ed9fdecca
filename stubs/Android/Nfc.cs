// Stand-in for Android.Nfc and Android.Nfc.Tech: NFC-V tags (64 blocks of 4 bytes, read 0x20 and
// write 0x21 by NfcV.Transceive) that also take an NDEF message; a tag's memory lasts while the
// host runs. NfcAdapter.CreateTapIntent builds the intent Android dispatches when a tag is tapped.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;

namespace Android.Nfc
{
	public class NfcAdapter : Java.Lang.Object
	{
		public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
		public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
		public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
		public const string ExtraTag = "android.nfc.extra.TAG";
		public const string ExtraId = "android.nfc.extra.ID";
		public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";

		// Host side: the intent for a tap of this tag (with its NDEF message when it holds one).
		public static Intent CreateTapIntent(Tag tag)
		{
			Intent intent = new Intent(ActionTechDiscovered);
			intent.PutExtra(ExtraTag, tag);
			intent.PutExtra(ExtraId, tag.GetId());
			if (tag.Message != null)
				intent.PutExtra(ExtraNdefMessages, new IParcelable[] { tag.Message });
			return intent;
		}
	}

	public class Tag : Java.Lang.Object, IParcelable
	{
		public const int Blocks = 64;
		static readonly Dictionary<string, Tag> tags = new Dictionary<string, Tag>();
		readonly byte[] id;
		internal readonly byte[] Memory = new byte[Blocks * 4];
		internal NdefMessage Message;

		Tag(byte[] id) { this.id = id; }

		// Host side: the tag with this id (hex, in the byte order Android reports), made once.
		public static Tag Create(string idHex)
		{
			string key = idHex.Replace(" ", "").ToUpperInvariant();
			lock (tags) {
				Tag t;
				if (!tags.TryGetValue(key, out t))
					tags[key] = t = new Tag(Enumerable.Range(0, key.Length / 2).Select(i => Convert.ToByte(key.Substring(2 * i, 2), 16)).ToArray());
				return t;
			}
		}

		public byte[] GetId() { return (byte[])id.Clone(); }
		public string[] GetTechList() { return new[] { "android.nfc.tech.NfcV", "android.nfc.tech.Ndef" }; }

		public override string ToString()
		{
			return "TAG: Tech [" + string.Join(", ", GetTechList()) + "]";
		}
	}

	public class NdefMessage : Java.Lang.Object, IParcelable
	{
		readonly NdefRecord[] records;
		public NdefMessage(NdefRecord[] records) { this.records = records; }
		public NdefRecord[] GetRecords() { return records; }
	}

	public class NdefRecord : Java.Lang.Object
	{
		public const short TnfEmpty = 0, TnfWellKnown = 1, TnfMimeMedia = 2;
		readonly byte[] type, id, payload;

		public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
		{
			Tnf = tnf;
			this.type = type ?? new byte[0];
			this.id = id ?? new byte[0];
			this.payload = payload ?? new byte[0];
		}

		public short Tnf { get; private set; }
		public byte[] GetId() { return id; }
		public byte[] GetPayload() { return payload; }
	}
}

namespace Android.Nfc.Tech
{
	public abstract class BasicTagTechnology : Java.Lang.Object
	{
		protected readonly Tag tag;
		bool connected;

		protected BasicTagTechnology(Tag tag) { this.tag = tag; }

		public bool IsConnected { get { return connected; } }
		public void Connect() { connected = true; }
		public void Close() { connected = false; }

		protected void CheckConnected()
		{
			if (!connected)
				throw new Java.Lang.Exception("IllegalStateException: Call connect() first!");
		}
	}

	public class NfcV : BasicTagTechnology
	{
		NfcV(Tag tag) : base(tag) { }

		public static NfcV Get(Tag tag) { return tag == null ? null : new NfcV(tag); }

		// ISO 15693 frames: flags, command, [8-byte UID when addressed], block, [4 data bytes].
		// Replies: flags 0 and the data (the block's security status first when the option flag
		// 0x40 is set), or flags 1 and an error code. Commands with no reply lose the tag.
		public byte[] Transceive(byte[] data)
		{
			CheckConnected();
			if (data.Length < 2)
				throw new Java.IO.IOException("Transceive failed");
			int at = (data[0] & 0x20) != 0 ? 10 : 2;
			switch (data[1]) {
			case 0x20:
			case 0x21:
				bool write = data[1] == 0x21;
				if (data.Length != at + (write ? 5 : 1))
					return new byte[] { 0x01, 0x0F };
				int block = data[at];
				if (block >= Tag.Blocks)
					return new byte[] { 0x01, 0x10 };
				lock (tag.Memory) {
					if (write) {
						Array.Copy(data, at + 1, tag.Memory, block * 4, 4);
						return new byte[] { 0x00 };
					}
					List<byte> reply = new List<byte> { 0x00 };
					if ((data[0] & 0x40) != 0)
						reply.Add(0x00);
					reply.AddRange(tag.Memory.Skip(block * 4).Take(4));
					return reply.ToArray();
				}
			case 0x02: // stay quiet: the tag does not answer
				throw new Java.IO.IOException("Tag was lost.");
			default:
				return new byte[] { 0x01, 0x01 };
			}
		}
	}

	public class Ndef : BasicTagTechnology
	{
		Ndef(Tag tag) : base(tag) { }

		public static Ndef Get(Tag tag) { return tag == null ? null : new Ndef(tag); }

		public bool IsWritable { get { return true; } }

		public NdefMessage CachedNdefMessage { get { return tag.Message; } }

		public void WriteNdefMessage(NdefMessage message)
		{
			CheckConnected();
			tag.Message = message;
		}
	}

	public static class MifareClassic
	{
		public static IList<byte> KeyDefault { get { return new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }; } }
	}
}
