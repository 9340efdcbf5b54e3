/*
 * Drives a Mosaic device over a serial port with a three-layer framed protocol: a 16-byte PHY
 * header, a 16-byte APP header and a 12-byte RPC header, with call arguments starting at byte 44.
 * Connect and Disconnect exchange bare PHY headers through StartTransaction. Connect also fills
 * the static sign-on fields; every later read uses its response timer and payload limit, and file
 * writes are sized by its chunk limit, which stays 0 until then. Each other public operation
 * builds a request with an RPC FormatRequest overload and sends it through StartAPI, which expects
 * an acknowledgement header. ReadAPIreply then reads the reply, acknowledges it and lets
 * RPC.ParseResponse validate it and locate the returned data. Exceptions are swallowed in every
 * public operation of the outer class and reported as -1, a null character, null or false.
 */
using System;
using System.Text; //Encoding
using System.Threading;
using Veltevan;
using static Veltevan.Utilities;

namespace MosaicDesigner
{
	// Serial PHY/APP/RPC protocol for remote drive and file operations on Mosaic devices.

	#region SOI_UART_Protocol Class
	public class SOI_UART_Protocol
	{
		/// <summary>
		/// Equals the RPC header size; IsRpcReplyHeader rejects an APP reply whose PayloadSize is
		/// below it.
		/// </summary>
		public const uint MIN_RPC_PAYLOAD_SIZE = 12;
		/// <summary>
		/// Upper bound for any reply payload that PhyHeader.ReadPayload accepts; Connect replaces
		/// it with the device's value.
		/// </summary>
		public static uint MAX_PAYLOAD_SIZE = 256; //assume minimum Mosaic payload size
		// Sign-On parameters returned by Mosaic
		public static byte CNXN_RetryLimit = 0;
		public static byte CNXN_RecvTimer = 0;
		public static byte CNXN_RespTimer = 5;
		public static byte CNXN_ModeBits = 0;
		/// <summary>
		/// Largest data chunk one FileWrite can carry while the whole request stays within
		/// MAX_PAYLOAD_SIZE.
		/// </summary>
		public static uint MAX_FILE_OP_DATA = 0;

		// Protocol IDs
		public const Byte protIDrequest = 83; // 'S'
		/// <summary>
		/// Replies are checked against these lower-case IDs: 's' in IsAck, 't' in IsRpcReplyHeader
		/// and 'p' in ParseResponse.
		/// </summary>
		public const Byte protIDreply = 115; // 's'
		public const Byte protAppRequest = 84; // 'T'
		public const Byte protAppReply = 116; // 't'
		public const Byte protRPCrequest = 80; // 'P'
		public const Byte protRPCreply = 112; //'p'

		// Disc Access Method Type field (AppType)
		public const Byte typeRemoteCalling = 80;// 'P';
		public const Byte typeSiProbe = 83; // 'S'
		public const Byte typeInformation = 73; // 'I'

		/// <summary>
		/// ControlID values of the PHY header; requests use upper-case codes and IsAck compares a
		/// reply's ControlID with the expected lower-case acknowledgement.
		/// </summary>
		public const Byte ctrlData = 65; // 'A'
		public const Byte ctrlAckSequence = 97; // 'a'
		public const Byte ctrlNakSequence = 110; // 'n'
		public const Byte ctrlQuery = 81; // 'Q'
		public const Byte ctrlAckQuery = 113; // 'q'
		public const Byte ctrlConnect = 67; // 'C'
		public const Byte ctrlAckConnect = 99; // 'c'
		public const Byte ctrlTimeout = 84; // 'T'
		public const Byte ctrlAckTimeout = 116; // 't'
		public const Byte ctrlDisconnect = 68; // 'D'
		public const Byte ctrlAckDisconnect = 100; // 'd'
		public const Byte ctrlError = 101; // 'e'

		// PAYLOAD Flags fields
		public const UInt32 seqLast = 0xffffffff;
		/// <summary>
		/// Both PhyHeader request constructors put this all-ones value in Sequence.
		/// </summary>
		public const UInt32 seqOnly = 0xffffffff;

		/// <summary>
		/// Passed as the owner argument of file create, write and close requests.
		/// </summary>
		private const UInt32 OWNER = 0x03BEEFD0;
		/// <summary>
		/// Pause after each write before the first read, applied by StartTransaction and StartAPI.
		/// </summary>
		public static uint msSleepAfterWrite = 100;

		/// <summary>
		/// Lets length arithmetic treat a null or empty string as 0 characters.
		/// </summary>
		private static uint safelen(string s)
		{ return string.IsNullOrEmpty(s) ? 0 : (UInt32)s.Length; }

		/// <summary>
		/// Writes a length-prefixed, zero-terminated ASCII string of 4 + strLen + 1 bytes whose
		/// prefix counts the terminator. Example: "C:/DATA" gives prefix 8, seven characters and a
		/// 0 byte, 12 bytes in all, the packMaxLen the RPC formatters reserve.
		/// </summary>
		private static void FormatString(byte[] buf, uint offset
										   , string s, uint strLen)
		{
			SwapUIntToBytes(buf, offset, strLen + 1); // string!
			// copy the string
			Encoding.ASCII.GetBytes(s, 0, (int)strLen, buf, ((int)offset + 4));
			buf[offset + 4 + strLen] = 0; //terminate
		}

		/// <summary>
		/// Reverses FormatString: a prefix of 8 decodes 7 characters. A prefix of 0 gives a count
		/// of -1 and GetString throws, which the public callers catch.
		/// </summary>
		private static string UnpackString(byte[] buf, int offset)
		{
			uint strLen = SwapToUInt32(buf, offset);
			return Encoding.ASCII.GetString(buf, offset + 4, (int)strLen - 1); // avoid 0-term
		}

		/// <summary>
		/// Clearing the input first keeps stale bytes from an earlier exchange from being read as
		/// this reply; the answer is read by the caller as a bare PHY header.
		/// </summary>
		private static void StartTransaction(Veltevan.ComPort com
										   , byte[] request //IDENTIFY payload
											)
		{
			com.ClearInputBuffer();
			com.Write(request);
			Thread.Sleep((int)msSleepAfterWrite);
		}
		/// <summary>
		/// The device first answers an RPC request with an 's','a' acknowledgement header, checked
		/// here; the RPC reply follows and is read by ReadAPIreply. Returns false if that header
		/// does not arrive within PhyHeader.Read's polling time.
		/// </summary>
		private static bool StartAPI(Veltevan.ComPort com
										   , byte[] request //IDENTIFY payload
											)
		{
			com.ClearInputBuffer();
			com.Write(request);
			Thread.Sleep((int)msSleepAfterWrite);
			return ReadAckSequence(com);
		}

		/// <summary>
		/// The reply payload begins with the APP header, so the RPC header sits at payload offset
		/// 16. On success abPayload holds the whole payload and nParamDataOffset points just past
		/// the one-byte RPC return value, which is 29. An oversized payload makes ReadPayload
		/// throw, and that exception reaches the caller.
		/// </summary>
		private static bool ReadAPIreply(Veltevan.ComPort com, RPC call
										, out byte[] abPayload, out int nParamDataOffset)
		{
			bool retv = false;
			abPayload = null; nParamDataOffset = -1;
			PhyHeader rsp_hdr = PhyHeader.Read(com);
			if (rsp_hdr != null)
			{
				byte[] rsp_payload = rsp_hdr.ReadPayload(com);
				if (rsp_payload != null)
				{
					SendResponseAck(com); // allows device to finish call

					// The acknowledgement above goes out before the APP and RPC checks, so the
					// device is acknowledged even for a reply rejected here.
					AppHeader rsp_app = new AppHeader(rsp_payload);
					if (rsp_app.IsRpcReplyHeader)
					{
						// validate the RPC header and extract the Mosaic return value
						int verified_offset = call.ParseResponse(rsp_payload
													, AppHeader.DataOffset
													, rsp_app.PayloadSize);
						if (verified_offset >= 0)
						{
							nParamDataOffset = verified_offset;
							abPayload = rsp_payload;
							retv = true;
						}
					}
				}
			}
			return retv;
		}

		/// <summary>
		/// Succeeds only for a header with ProtocolID 's' and ControlID 'a'.
		/// </summary>
		private static bool ReadAckSequence(Veltevan.ComPort com)
		{
			PhyHeader hdr = PhyHeader.Read(com);
			return (null != hdr && hdr.IsAckDataSequence());
		}

		/// <summary>
		/// A control-only header switched to the reply ID, giving the same 's','a' pair
		/// ReadAckSequence expects from the device.
		/// </summary>
		private static void SendResponseAck(Veltevan.ComPort com)
		{
			PhyHeader hdrackdata = new PhyHeader(ctrlAckSequence);
			hdrackdata.ProtocolID = protIDreply;
			com.Write(hdrackdata.bytes);
		}
		#region Interface: Protocol processor back to Mediator
		/// <summary>
		/// The connect reply is a bare 16-byte PHY header whose Sequence and PayloadSize positions
		/// carry the sign-on parameters, so they are taken from the raw bytes in rsp. This read
		/// still uses the CNXN_RespTimer in effect before the call.
		/// </summary>
		public static bool Connect(Veltevan.ComPort com)
		{
			bool success = false;
			try
			{
				com.DiscardNull = false;
				com.BufferSize = 17 * 1024;

				PhyHeader hdr = new PhyHeader(ctrlConnect);
				StartTransaction(com, hdr.bytes);

				byte[] rsp; // unpack the sign-on parameters
				PhyHeader hdr_rsp = PhyHeader.Read(com, out rsp);
				success = (null != hdr_rsp && hdr_rsp.IsAckConnect());
				if (success)
				{
					// After this, PhyHeader.Read waits at most CNXN_RespTimer * 10 + 1 polls of
					// 100 ms.
					CNXN_RetryLimit = rsp[4];
					CNXN_RecvTimer = rsp[5];
					CNXN_RespTimer = rsp[6];
					CNXN_ModeBits = rsp[7];

					// Every later reply whose PayloadSize exceeds this value is refused by
					// ReadPayload.
					MAX_PAYLOAD_SIZE = SwapToUInt32(rsp, 8);
					// Room left for file data in one write. Example: 256 - 16 (APP) - 12 (RPC) -
					// 21 (fixed file-op args) = 207, rounded down to a multiple of 8 gives 200.
					MAX_FILE_OP_DATA = MAX_PAYLOAD_SIZE - AppHeader.DataOffset - MIN_RPC_PAYLOAD_SIZE
									 - RPC.FileOpFixedArgsSize;
					MAX_FILE_OP_DATA -= (MAX_FILE_OP_DATA % 8); //sector-align
				}
			}
			catch { }
			return success;
		}
		/// <summary>
		/// True only if the device answers the 'D' header with 's','d'.
		/// </summary>
		public static bool Disconnect(Veltevan.ComPort com)
		{
			bool success = false;
			try
			{
				PhyHeader hdr = new PhyHeader(ctrlDisconnect);
				StartTransaction(com, hdr.bytes);

				PhyHeader hdr_rsp = PhyHeader.Read(com);
				success = (null != hdr_rsp && hdr_rsp.IsAckDisconnect());
			}
			catch { }
			return success;
		}

		/// <summary>
		/// True once the request is acknowledged; ReadAPIreply still runs to consume and
		/// acknowledge the reply, and its outcome does not change the result. The two zero bytes
		/// are the only arguments.
		/// </summary>
		public static bool SetProtocolMosaic(Veltevan.ComPort com)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallSetProtocol);
				byte[] request = call.FormatRequest((byte)0, (byte)0);
				 
				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			} catch { }
			return success;
		}

		/// <summary>
		/// The request has no arguments and is 44 bytes. The count is the 4-byte value at the
		/// parameter offset; -1 means no acknowledgement, a rejected reply or an exception.
		/// </summary>
		public static int GetDriveCount(Veltevan.ComPort com)
		{
			int drvCount = -1;//return -1 on error
			try
			{
				RPC call = new RPC(RPC.CallGetDriveCount);
				byte[] request = call.FormatRequest();
			 
				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						UInt32 driveCount = SwapToUInt32(payload, offset);
						drvCount = (int)driveCount;
					}
				}
			} catch { }
			return drvCount;
		}

		/// <summary>
		/// The uint index selects FormatRequest(UInt32) and goes out as 4 bytes. The letter is the
		/// first parameter byte after the return value.
		/// </summary>
		public static char GetDriveLetter(Veltevan.ComPort com, uint nDriveIndex)
		{
			char cDriveLetter = '\0';
			try
			{
				RPC call = new RPC(RPC.CallGetDriveInfo);
				byte[] request = call.FormatRequest(nDriveIndex);
			 
				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						byte driveLetter = payload[offset];
						cDriveLetter = (char)driveLetter; //retValue

						UInt32 driveIndx = SwapToUInt32(payload, offset + 1);
					}
				}
			} catch { }
			return cDriveLetter;
		}

		/// <summary>
		/// The (byte) cast sends the letter as one byte; without it the char would convert to uint
		/// and the 4-byte FormatRequest(UInt32) overload would be chosen.
		/// </summary>
		public static int GetDriveSize(Veltevan.ComPort com, char cDriveLetter)
		{
			int capacity = -1;
			try
			{
				RPC call = new RPC(RPC.CallGetDriveSize);
				byte[] request = call.FormatRequest((byte)cDriveLetter);

				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						UInt32 driveSize = SwapToUInt32(payload, offset);
						capacity = (int)driveSize;
					}
				}
			}
			catch { }
			return capacity;
		}

		/// <summary>
		/// Same exchange as GetDriveSize with another call index; the reply's 4-byte value is the
		/// free space.
		/// </summary>
		public static int GetDriveFree(Veltevan.ComPort com, char cDriveLetter)
		{
			int freeSpace = -1;
			try
			{
				RPC call = new RPC(RPC.CallGetDriveFree);
				byte[] request = call.FormatRequest((byte)cDriveLetter);

				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						UInt32 driveFree = SwapToUInt32(payload, offset);
						freeSpace = (int)driveFree;
					}
				}
			}
			catch { }
			return freeSpace;
		}

		/// <summary>
		/// The path goes out as one length-prefixed string; the first parameter word of the reply
		/// is the count.
		/// </summary>
		public static int GetDirCount(Veltevan.ComPort com, string dirPath)
		{
			int count = -1;
			try
			{
				RPC call = new RPC(RPC.CallGetDirCount);
				byte[] request = call.FormatRequest(dirPath);
			 
				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						UInt32 dirCount = SwapToUInt32(payload, offset);
						count = (int)dirCount;
					}
				}
			}
			catch { }
			return count;
		}
		/// <summary>
		/// The reply carries three words, then the entry in FileHeader's layout without a length
		/// word, 12 bytes past the parameter offset. The entry is kept only when the third word
		/// equals its computed DataSize, e.g. 39 for name "A.TXT" with empty Info; otherwise null
		/// is returned.
		/// </summary>
		public static FileHeader GetDirItem(Veltevan.ComPort com, string dirPath, int itemIndex)
		{
			FileHeader innerItem = null;
			try
			{
				RPC call = new RPC(RPC.CallGetDirItem);
				byte[] request = call.FormatRequest(dirPath
													, (uint)itemIndex, 32
													, 32);
				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						UInt32 count = SwapToUInt32(payload, offset);
						UInt32 fromOffset = SwapToUInt32(payload, offset + 4);
						UInt32 remain = SwapToUInt32(payload, offset + 8);
						innerItem = new FileHeader(payload, offset + 4 * 3);
						if (innerItem.DataSize != remain)
						{
							innerItem = null;
						}
					}
				}
			}
			catch { }
			return innerItem;
		}

		/// <summary>
		/// Splits at the last '/': "C:/DATA/LOG.TXT" sends directory "C:/DATA" and a header named
		/// "LOG.TXT", and a path without '/' uses directory "C:". The handle returned is the value
		/// FileWrite and FileClose take.
		/// </summary>
		public static int FileCreate(Veltevan.ComPort com, string filePath, UInt32 fileSize)
		{
			int fileHandle = -1; //return -1 on error
			try
			{
				RPC call = new RPC(RPC.CallFileCreate);
				string dirPath
					= (filePath.LastIndexOf('/') >= 0)
					? filePath.Substring(0, filePath.LastIndexOf('/')) : "C:";
				FileHeader header = new FileHeader(filePath, fileSize);
				// For that example the arguments are 4 (owner) + 12 (directory string) + 45
				// (header with its length word) + 4 (option) = 65 bytes.
				byte[] request = call.FormatRequest(OWNER, dirPath, header, RPC.OPT_CREATE_FILE);

				if (StartAPI(com, request))
				{
					byte[] payload; int offset;
					if (ReadAPIreply(com, call, out payload, out offset))
					{
						UInt32 nHandle = SwapToUInt32(payload, offset); //only from success exec
						fileHandle = (int)nHandle;
					}
				}
			}
			catch { }
			return fileHandle;
		}

		/// <summary>
		/// The PHY payload is 16 + 12 + 21 + cbToWrite bytes, so cbToWrite up to MAX_FILE_OP_DATA
		/// keeps it within MAX_PAYLOAD_SIZE. data shorter than cbToWrite makes Array.Copy throw,
		/// reported as false; otherwise true means the request was acknowledged.
		/// </summary>
		public static bool FileWrite(Veltevan.ComPort com, int nHandle, uint fileOffset, byte[] data, uint cbToWrite)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallFileOp);
				byte[] request = call.FormatFileOpRequest(RPC.OP_WRITE, OWNER, (uint)nHandle, fileOffset
														 , cbToWrite, data);
				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			}
			catch { }
			return success;
		}

		/// <summary>
		/// Owner and handle go out as two 4-byte words; true means the request was acknowledged.
		/// </summary>
		public static bool FileClose(Veltevan.ComPort com, int nHandle)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallFileClose);
				byte[] request = call.FormatRequest(OWNER, (uint)nHandle);

				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			}
			catch { }
			return success;
		}

		/// <summary>
		/// The path is the only argument; true means the request was acknowledged.
		/// </summary>
		public static bool FileDelete(Veltevan.ComPort com, string filePath)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallFileDelete);
				byte[] request = call.FormatRequest(filePath);
				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			} catch { }
			return success;
		}	
		/// <summary>
		/// Same exchange as FileDelete with another call index, with filePath as the only argument.
		/// </summary>
		public static bool UpdateFirmware(Veltevan.ComPort com, string filePath)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallUpdateFirmware);
				byte[] request = call.FormatRequest(filePath);
				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			}
			catch { }
			return success;
		}
		/// <summary>
		/// Arguments are the drive ID byte then the size and 0 as 4-byte words, 9 bytes in all.
		/// </summary>
		public static bool MakeRamDrive(Veltevan.ComPort com, byte byDriveID, uint cbDriveSize)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallMakeRamDrive);
				byte[] request = call.FormatRequest(byDriveID, cbDriveSize, 0);
				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			}
			catch { }
			return success;
		}
		/// <summary>
		/// The drive ID is the single argument byte.
		/// </summary>
		public static bool RemoveRamDrive(Veltevan.ComPort com, byte byDriveID)
		{
			bool success = false;
			try
			{
				RPC call = new RPC(RPC.CallRemoveRamDrive);
				byte[] request = call.FormatRequest(byDriveID);
				if (StartAPI(com, request))
				{
					success = true;
					byte[] payload; int offset;
					ReadAPIreply(com, call, out payload, out offset);
				}
			}
			catch { }
			return success;
		}
		#endregion Interface: Protocol processor back to Mediator
		#region Nested type: PhyHeader
		/// <summary>
		/// The 16-byte PHY header that opens every packet both ways: four ID bytes, then Sequence
		/// and PayloadSize as 4-byte words, with bytes 12 to 15 left zero. PayloadSize counts
		/// everything after this header.
		/// </summary>
		public class PhyHeader
		{
			public const UInt32 DataSize = 16;
			// Register contents
			public Byte ProtocolID;
			public Byte ControlID;
			public Byte AppType;
			public Byte AppID;
			public UInt32 Sequence;
			public UInt32 PayloadSize;

			/// <summary>
			/// Builds a fresh array on each access; used for control-only packets.
			/// </summary>
			public byte[] bytes { get { byte[] buf = new byte[DataSize]; FormatData(buf); return buf; } }
			public void FormatData(byte[] buf)
			{
				buf[0] = ProtocolID;
				buf[1] = ControlID;
				buf[2] = AppType;
				buf[3] = AppID;
				SwapUIntToBytes(buf, 4, Sequence);
				SwapUIntToBytes(buf, 8, PayloadSize);
			}
			/// <summary>
			/// A byte argument selects this control-only overload; a uint selects the next one,
			/// which builds an 'A' data header.
			/// </summary>
			public PhyHeader(byte controlByte)//no payload to format
			{
				ProtocolID = protIDrequest;
				ControlID = controlByte;
				AppType = typeRemoteCalling;
				AppID = 0;
				Sequence = seqOnly;
				PayloadSize = 0;
			}
			public PhyHeader(UInt32 dwPayloadSize)
			{
				ProtocolID = protIDrequest;
				ControlID = ctrlData;
				AppType = typeRemoteCalling;
				AppID = 0;
				Sequence = seqOnly;
				PayloadSize = dwPayloadSize;
			}

			/// <summary>
			/// Parses a received header; bytes 12 to 15 are not read.
			/// </summary>
			public PhyHeader(byte[] abHeader)
			{
				ProtocolID = abHeader[0];
				ControlID = abHeader[1];
				AppType = abHeader[2];
				AppID = abHeader[3];
				Sequence = SwapToUInt32(abHeader, 4);
				PayloadSize = SwapToUInt32(abHeader, 8);
			}
			/// <summary>
			/// Largest poll count Read has needed; only Read writes it.
			/// </summary>
			static int s_ReadHeaderRetryHighwater = 0;

			/// <summary>
			/// Polls every 100 ms until 16 bytes are buffered, at most CNXN_RespTimer * 10 + 1
			/// sleeps: 51, about 5.1 s, with the default 5, and one when it is 0. The raw bytes
			/// come back through buf so Connect can read fields this class does not model. Returns
			/// null on timeout or a short read.
			/// </summary>
			public static PhyHeader Read(Veltevan.ComPort com, out byte[] buf)
			{
				int retry = 0; // 10 x 100ms
				while (retry <= CNXN_RespTimer * 10)
				{
					if (com.BytesReadyToRead < PhyHeader.DataSize)
					{
						Thread.Sleep(100);
						++retry;
					}
					else break; // got one!
				}
				if (retry > s_ReadHeaderRetryHighwater) s_ReadHeaderRetryHighwater = retry;

				buf = new byte[PhyHeader.DataSize];
				if ((  com.BytesReadyToRead >= PhyHeader.DataSize)
					&& (PhyHeader.DataSize == com.Read(buf)))
				{
					return new PhyHeader(buf);
				}
				else return null;
			}
			public static PhyHeader Read(Veltevan.ComPort com)
			{
				byte[] abBuffer;
				return PhyHeader.Read(com, out abBuffer);
			}
			/// <summary>
			/// A size above MAX_PAYLOAD_SIZE throws outside the try and reaches the caller; a zero
			/// size or a short read returns null.
			/// </summary>
			public byte[] ReadPayload(Veltevan.ComPort com)
			{
				byte[] payload = null;//overall routine reports error
				if (PayloadSize > MAX_PAYLOAD_SIZE)
					throw new Exception("Payload too large: " + PayloadSize);
				try
				{
					if (0 != PayloadSize)
					{
						payload = new byte[PayloadSize];
						if (PayloadSize == com.Read(payload))
						{
							return payload;
						}
					}
				}
				catch { }
				return null;//overall routine reports error
			}

			/// <summary>
			/// Matches only the 's' reply ID together with the given control code.
			/// </summary>
			public bool IsAck(byte byAckCode)
			{
				return (protIDreply == ProtocolID)
						&& (byAckCode == ControlID);
			}
			public bool IsAckConnect() { return IsAck(ctrlAckConnect); }
			public bool IsAckDisconnect() { return IsAck(ctrlAckDisconnect); }
			public bool IsAckDataSequence() { return IsAck(ctrlAckSequence); }
		}
		#endregion Nested type: PhyHeader
		#region Nested type: AppHeader
		/// <summary>
		/// The 16-byte APP header after the PHY header; its PayloadSize counts the RPC header and
		/// arguments that follow.
		/// </summary>
		public class AppHeader
		{
			public const UInt32 DataSize = 16;
			public const UInt32 DataOffset = DataSize; //For this protocol; MID-PAYLOAD follows APP Header
			// Register contents
			public Byte ProtocolID;
			public Byte AppType;
			public Byte AppIndex;
			public UInt16 TransIndex;
			public UInt32 PayloadSize;

			/// <summary>
			/// Writes at DataOffset because buf is the whole request with the PHY header in front.
			/// </summary>
			public void FormatData(byte[] buf)
			{
				buf[DataOffset + 0] = ProtocolID;
				buf[DataOffset + 1] = AppType;
				buf[DataOffset + 2] = AppIndex;
				buf[DataOffset + 3] = 0;
				buf[DataOffset + 4] = 0;
				buf[DataOffset + 5] = 0;
				SwapUIntToBytes(buf, DataOffset + 6, TransIndex);
				SwapUIntToBytes(buf, DataOffset + 8, PayloadSize);

				buf[DataOffset + 12] = 0; // unspecified
				buf[DataOffset + 13] = 0; // unspecified
				buf[DataOffset + 14] = 0; // unspecified
				buf[DataOffset + 15] = 0; // unspecified
			}

			public AppHeader()
			{
				ProtocolID = protAppRequest;
				AppType = typeRemoteCalling;
				AppIndex = 0;
				TransIndex = 0;
				PayloadSize = 0;
			}
			public AppHeader(UInt32 dwPayloadSize)
			{
				ProtocolID = protAppRequest;
				AppType = typeRemoteCalling;
				AppIndex = 0;
				TransIndex = 0;
				PayloadSize = dwPayloadSize;
			}
			/// <summary>
			/// Reads from index 0 because it is given a reply payload with the PHY header already
			/// stripped.
			/// </summary>
			public AppHeader(byte[] abHeader)
			{
				ProtocolID = abHeader[0];
				AppType = abHeader[1];
				AppIndex = abHeader[2];
				TransIndex = SwapToUInt16(abHeader, 6);
				PayloadSize = SwapToUInt32(abHeader, 8);
			}

			public bool IsRpcReplyHeader
			{
				get
				{
					// Accepts ProtocolID 't' with the remote-calling type and at least a 12-byte
					// RPC header.
					return (protAppReply == ProtocolID) && (AppType == typeRemoteCalling)
							&& (PayloadSize >= MIN_RPC_PAYLOAD_SIZE);
				}
			}
		}
		#endregion Nested type: AppHeader
		#region Nested type: FileHeader
		/// <summary>
		/// Serialize writes a 4-byte length, Size, eight single-byte fields, Sum, eight unused
		/// bytes, then Name and Info as FormatString strings; DataSize counts everything after the
		/// length word. The byte[] constructor parses the same layout without that word, so each
		/// field sits 4 bytes earlier there.
		/// </summary>
		public class FileHeader
		{
			/// <summary>
			/// 24 fixed bytes plus each string's 4-byte prefix and terminator: 24 + 5 + 5 = 34.
			/// </summary>
			public const UInt32 FixedDataSize = 34;

			public UInt32 Size;//4
			public Byte Attrib;
			public Byte Day;
			public Byte Month;
			public Byte Year;
			public Byte Hour;
			public Byte Min;
			public Byte State;
			public Byte Priv; // file-protection
			public UInt32 Sum;
			public String Name;//4+name+1
			public String Info;//4+info

			#region Flags conditionally-interpreted by CPU firmware
			/// <summary>
			/// Bit 0x04 marks a live entry and bit 0x02 then separates directories from files; with
			/// 0x04 clear an entry is neither.
			/// </summary>
			bool IsNotDeleted { get { return (0 != (this.State & 0x04)); } }
			public bool IsDir { get { return (this.IsNotDeleted) && (0 != (this.State & 0x02)); } }
			public bool IsFile { get { return (this.IsNotDeleted) && (0 == (this.State & 0x02)); } }
			#endregion Flags conditionally-interpreted by CPU firmware

			public FileHeader(byte[] src, int offset)
			{
				Size = SwapToUInt32(src, offset + 0);
				Attrib = src[offset + 4];
				Day = src[offset + 5];
				Month = src[offset + 6];
				Year = src[offset + 7];
				Hour = src[offset + 8];
				Min = src[offset + 9];
				State = src[offset + 10];
				Priv = src[offset + 11];
				Sum = SwapToUInt32(src, offset + 12);
				// spare words at [16,23] ignored here
				Name = UnpackString(src, offset + 24);
				// Info's prefix starts after Name's prefix, characters and terminator; ASCII makes
				// Name.Length its byte count.
				Info = UnpackString(src, offset + 24 + 4 + Name.Length + 1);//variable length string
			}

			/// <summary>
			/// State 4 sets the live bit with the directory bit clear, so IsFile holds; Year is
			/// years since 2000 in one byte.
			/// </summary>
			public FileHeader(string filePath, UInt32 fileSize)
			{
				Size = fileSize;
				Attrib = 2;
				State = 4;
				DateTime n = DateTime.Now;
				Day = (byte)n.Day;
				Month = (byte)n.Month;
				Year = (byte)(n.Year - 2000);
				Hour = (byte)n.Hour;
				Min = (byte)n.Minute;
				Priv = 0;
				Sum = 0xffffffff;
				Info = "";
				int pos = filePath.LastIndexOf('/');
				if (pos >= 0)
					Name = filePath.Substring(pos + 1);
				else
					Name = filePath;
			}

			/// <summary>
			/// Example: Name "LOG.TXT" with empty Info gives 34 + 7 + 0 = 41, and SizeSerialized
			/// 45.
			/// </summary>
			public UInt32 DataSize { get { return FixedDataSize + safelen(Name) + safelen(Info); } }
			public UInt32 SizeSerialized
			{
				get
				{
					return 4 + DataSize;
				}
			}
			/// <summary>
			/// Writes SizeSerialized bytes at offset, so buf must have that room, which the
			/// file-create FormatRequest reserves. Empty Info still takes 5 bytes: prefix 1 and a
			/// terminator.
			/// </summary>
			public void Serialize(byte[] buf, UInt32 offset)
			{
				SwapUIntToBytes(buf, offset + 0, DataSize);
				SwapUIntToBytes(buf, offset + 4, Size);
				buf[offset + 8] = Attrib;
				buf[offset + 9] = Day;
				buf[offset + 10] = Month;
				buf[offset + 11] = Year;
				buf[offset + 12] = Hour;
				buf[offset + 13] = Min;
				buf[offset + 14] = State;
				buf[offset + 15] = Priv;
				SwapUIntToBytes(buf, offset + 16, Sum);
				// bytes [20,27] are unused
				uint nameLen = safelen(Name);
				// Name takes 4 + nameLen + 1 bytes, and Info starts right after it.
				uint infoSkip = 4 + nameLen + 1;
				FormatString(buf, offset + 28, Name, nameLen);
				FormatString(buf, offset + 28 + infoSkip, Info, safelen(Info));
			}
		}
		#endregion Nested type: FileHeader
		#region Nested type: RPC
		/// <summary>
		/// Every request is one array: PHY header at 0, APP header at 16, this 12-byte header at 32
		/// and arguments from 44, packed without padding. Each instance serves one call:
		/// ParseResponse checks the reply against its ApiClass and ApiIndex and stores ErrorCode,
		/// Result and cbParamData on it.
		/// </summary>
		public class RPC
		{
			public const UInt32 DataSize = 12;
			// absolute offsets into the RPC data
			public const UInt32 DataOffset = PhyHeader.DataSize + AppHeader.DataSize;
			public const UInt32 ArgsOffset = DataOffset + DataSize;//argument 1 ... n
			#region RPC class protocol-parameter definitions
			/// <summary>
			/// Sent in every request and required back unchanged by ParseResponse.
			/// </summary>
			public const byte DefaultClass = 70;// for protocol-validation
			public const UInt16 CallSetProtocol = 0x0A28;
			public const UInt16 CallGetDriveCount = 6;
			public const UInt16 CallGetDriveInfo = 7;
			public const UInt16 CallGetDriveSize = 29;
			public const UInt16 CallGetDriveFree = 30;
			public const UInt16 CallFileOp = 45;
			public const UInt16 CallFileOp1045 = 1045;
			public const UInt16 CallFileDelete = 36;
			public const UInt16 CallFileCreate = 43;
			public const UInt16 CallFileClose = 44;
			public const UInt16 CallGetItemInfo = 38;
			public const UInt16 CallMkDir = 12;
			public const UInt16 CallRmDir = 35;
			public const UInt16 CallGetDirCount = 13;
			public const UInt16 CallGetDirItem = 14;
			public const UInt16 CallUpdateFirmware = 48;
			public const UInt16 CallMakeRamDrive = 66;
			public const UInt16 CallRemoveRamDrive = 67;
			//Protocol - values for 'port'
			public const byte MOSAIC = 0;
			public const byte PORTA = 0;
			public const byte PORTB = 1;
			public const byte OP_READ = 0;
			public const byte OP_WRITE = 1;
			public const byte OP_ERASE = 2;
			public const byte OP_ERASE_WRITE = 3;
			public const byte OP_ERASE_TO_EOF = 4;
			public const byte OP_CLUSTER_ASSIGN = 5;
			public const byte OP_APPEND = 6;
			// IO FORMAT FLAGS
			public const UInt32 FS_FHO_READ = 0x0001;//read
			public const UInt32 FS_FHO_WRITE = 0x0002;// write
			public const UInt32 FS_FHO_SEQ_RAN = 0x0004;
			public const UInt32 FS_FHO_SEQ = 0x0004; // and Sequential (not SEQ_RAN)
			public const UInt32 FS_FHO_RAN = 0x0000;
			// - stat the file after write
			public const UInt32 FS_FHO_CALC_CHS = 0x0008; // rewrite the CHS of the file's dir entry
			public const UInt32 FS_FHO_CALC_REAL_SIZE = 0x0010; // truncate to the end-of-data mark		 
			public const UInt32 FS_FHO_CLEAN = 0x0020; // write a whole cluster of zeroes
			public const UInt32 OPT_CREATE_FILE = 0x0002;
			/// <summary>
			/// Op is 1 byte, then owner, handle, offset and cbData twice as five 4-byte words: 1 +
			/// 20 = 21.
			/// </summary>
			public const UInt32 FileOpFixedArgsSize = 21;
			#endregion RPC class protocol-parameter definitions
			#region Instance
			public Byte ProtocolID;
			public Byte ApiClass;
			public UInt16 ApiIndex;
			public Byte ErrorCode;
			public UInt32 cbParamData;
			public Byte Result;
			public RPC(UInt16 usIndex)
			{
				ProtocolID = protRPCrequest;
				ApiClass = DefaultClass;
				ApiIndex = usIndex;
				ErrorCode = 0; // in response only
				cbParamData = 0;
				Result = 0;
			}
			/// <summary>
			/// Sets PHY PayloadSize to 16 + 12 + szArgs and APP PayloadSize to 12 + szArgs, which
			/// is 28 and 12 with no arguments. Byte 7 of the RPC header, where replies carry
			/// ErrorCode, holds 0xFF in requests.
			/// </summary>
			public void FormatRequest(byte[] buf, uint szArgs)
			{
				PhyHeader phy = new PhyHeader(AppHeader.DataSize + DataSize + szArgs);
				phy.FormatData(buf);
				AppHeader app = new AppHeader(DataSize + szArgs);
				app.FormatData(buf);
				buf[DataOffset + 0] = ProtocolID; //must match exactly
				buf[DataOffset + 1] = ApiClass;   //must match exactly
				SwapUIntToBytes(buf, DataOffset + 2, ApiIndex);     // must fit within 2 bytes ; no verification
				buf[DataOffset + 7] = 0xFF;                        // required sentinel byte
				cbParamData = szArgs;
				SwapUIntToBytes(buf, DataOffset + 8, cbParamData); // trailing with no PAD bytes
			}
			/// <summary>
			/// The 44-byte request for calls without arguments.
			/// </summary>
			public byte[] FormatRequest()
			{
				byte[] request = new byte[ArgsOffset];
				FormatRequest(request, 0);
				return request;
			}
			/// <summary>
			/// Allocates the exact request size and fills the headers; callers write their
			/// arguments from ArgsOffset.
			/// </summary>
			byte[] NewRequest(uint szArgs)
			{
				byte[] request = new byte[ArgsOffset + szArgs];
				FormatRequest(request, szArgs);
				return request;
			}

			/// <summary>
			/// One string argument of 4 + length + 1 bytes.
			/// </summary>
			public byte[] FormatRequest(string sArg1)
			{
				uint len1 = safelen(sArg1), packMaxLen1 = len1 + 4 + 1;
				byte[] request = NewRequest(packMaxLen1);
				FormatString(request, ArgsOffset, sArg1, len1);
				return request;
			}
			/// <summary>
			/// The three words follow the string's terminator unaligned; "C:/DATA" gives 12 + 12 =
			/// 24 argument bytes.
			/// </summary>
			public byte[] FormatRequest(string sArg1, UInt32 u32Arg1, UInt32 u32Arg2, UInt32 u32Arg3)
			{
				uint len1 = safelen(sArg1), packMaxLen1 = len1 + 4 + 1;
				uint restSize = 4 * 3, szArgs = packMaxLen1 + restSize;
				byte[] request = NewRequest(szArgs);
				FormatString(request, ArgsOffset, sArg1, len1);
				uint offset = ArgsOffset + packMaxLen1;
				SwapUIntToBytes(request, offset + 4*0, u32Arg1);
				SwapUIntToBytes(request, offset + 4*1, u32Arg2);
				SwapUIntToBytes(request, offset + 4*2, u32Arg3);
				return request;
			}

			/// <summary>
			/// Two 4-byte words, 8 argument bytes.
			/// </summary>
			public byte[] FormatRequest(UInt32 u32Arg1, UInt32 u32Arg2)
			{
				const uint szArgs = 2 * 4;
				byte[] request = NewRequest(szArgs);// 4-byte aligned
				SwapUIntToBytes(request, ArgsOffset + 4*0, u32Arg1);
				SwapUIntToBytes(request, ArgsOffset + 4*1, u32Arg2);
				return request;
			}

			/// <summary>
			/// Order is u32Arg1, the string, the serialized header, then u32Arg2, so szArgs is the
			/// string size plus 8 plus the header size.
			/// </summary>
			public byte[] FormatRequest(UInt32 u32Arg1, string sArg1, FileHeader header, UInt32 u32Arg2)
			{
				uint len1 = safelen(sArg1), packMaxLen1 = len1 + 4 + 1;
				uint szHeader = header.SizeSerialized;
				uint szArgs = packMaxLen1 + 8 + szHeader;
				byte[] request = NewRequest(szArgs);
				SwapUIntToBytes(request, ArgsOffset, u32Arg1);
				// string arg at 4-byte aligned offset	
				FormatString(request, ArgsOffset + 4, sArg1, len1);
				UInt32 offset = ArgsOffset + 4 + packMaxLen1;
				header.Serialize(request, offset);
				SwapUIntToBytes(request, offset + szHeader, u32Arg2);
				return request;
			}
			
			// this one can overflow the default packet size
			public byte[] FormatFileOpRequest(byte op, UInt32 owner, UInt32 handle, UInt32 offset
											 , UInt32 cbData, byte[] data)
			{
				// The fixed bytes end with the second 4-byte count, the 21-byte lead before the
				// data. Example: cbData 200 gives 221 argument bytes.
				uint szArgs = FileOpFixedArgsSize + cbData; //pack_ubyte[cbData]
				// The data starts right after the fixed bytes, at ArgsOffset + 21 = 65.
				byte[] request = NewRequest(szArgs);
				request[ArgsOffset] = op;
				SwapUIntToBytes(request, ArgsOffset + 1, owner);
				SwapUIntToBytes(request, ArgsOffset + 5, handle);
				SwapUIntToBytes(request, ArgsOffset + 9, offset);
				SwapUIntToBytes(request, ArgsOffset + 13, cbData);
				SwapUIntToBytes(request, ArgsOffset + 17, cbData);
				Array.Copy(data, 0, request, ArgsOffset + FileOpFixedArgsSize, (int)cbData);
				return request;
			}

			/// <summary>
			/// One 4-byte word argument.
			/// </summary>
			public byte[] FormatRequest(UInt32 u32Arg1)
			{
				byte[] request = NewRequest(4);// 4-byte aligned
				SwapUIntToBytes(request, ArgsOffset, u32Arg1);
				return request;
			}

			/// <summary>
			/// One argument byte, a 45-byte request.
			/// </summary>
			public byte[] FormatRequest(byte byArg1)
			{
				byte[] request = NewRequest(1);
				request[ArgsOffset] = byArg1;
				return request;
			}
			/// <summary>
			/// A byte then two words at argument offsets 0, 1 and 5, 9 bytes in all.
			/// </summary>
			public byte[] FormatRequest(byte byArg1, UInt32 u32Arg1, UInt32 u32Arg2)
			{
				byte[] request = NewRequest(9);
				request[ArgsOffset] = byArg1;
				SwapUIntToBytes(request, ArgsOffset + 1, u32Arg1);
				SwapUIntToBytes(request, ArgsOffset + 5, u32Arg2);
				return request;
			}
			/// <summary>
			/// Two argument bytes.
			/// </summary>
			public byte[] FormatRequest(byte byArg1, byte byArg2)
			{
				byte[] request = NewRequest(2);
				request[ArgsOffset] = byArg1;
				request[ArgsOffset + 1] = byArg2;
				return request;
			}
			//--- call after the receiver has a valid header and has read
			//--- payloadSize bytes of message data from the Port into the payload buffer
			//returns: -1 if the response header is unexpected, else
			//returns: the offset to the parameter data after the return value; call.Result has the return value
			public int ParseResponse( byte[] payload, uint responseStartOffset, uint responsePacketSize)
			{
				// Example with start offset 16: an APP PayloadSize of 17 needs 5 in the RPC size
				// word; then cbParamData is 4, Result is payload[28] and 29 is returned. A size
				// word of 0 sets Result to 0xFF but leaves -1, so ReadAPIreply reports that reply
				// as failed.
				int retv = -1;
				try
				{
					// payload.Length minus the uint offset is computed as a long, so an offset
					// past the end gives a negative value and fails the test.
					if (null != payload && (payload.Length - responseStartOffset) >= RPC.DataSize)
					{
						if (payload[responseStartOffset + 0] == protRPCreply)
						{
							if (payload[responseStartOffset + 1] == ApiClass)
							{
								if (SwapToUInt16(payload, responseStartOffset + 2) == ApiIndex)
								{
									uint rpcPayloadSizeCheck = SwapToUInt32(payload, responseStartOffset + 8);
									// The RPC size word must equal the bytes the APP header says
									// follow the RPC header.
									if (rpcPayloadSizeCheck == (responsePacketSize - RPC.DataSize))
									{
										ErrorCode = payload[responseStartOffset + 7];
										//  Parm Data not counting return value - bytes after return value
										if (rpcPayloadSizeCheck > 0)
										{
											// The first parameter byte is the return value, so
											// cbParamData excludes it.
											cbParamData = rpcPayloadSizeCheck - 1;// return value type is ubyte only
											Result = payload[responseStartOffset + 12];
											retv = (int)responseStartOffset + 12 + 1;//last
										}
										else
										{
											cbParamData = 0; //no data was returned - only a return value
											Result = 0xFF; // user indicator that the request completed without data
										}
									}
								}
							}
						}
					}
				}
				catch { }
				return retv;
			}
			#endregion Instance
		}
		#endregion Nested type: RPC
	}
	#endregion SOI_UART_Protocol Class  
}
