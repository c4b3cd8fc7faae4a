/*
 * Wraps lower-level token operations so that callers can use .NET strings instead of
 * null-terminated byte buffers. Most operations come in pairs. The byte[] overload resets
 * isDpxError, calls the lower-level overload with the shared KParams, stores the result in
 * retCode, and decodes its fixed-size output buffers only on success. The ref-string overload
 * converts DpData to bytes, delegates to the byte[] overload, and then writes the possibly updated
 * bytes back into the caller's string. Secondary outputs such as HostCode, Acode, SNsuffix, the QA
 * values and StaticVector are kept in fields and read through getters after the call. The
 * DPX-family calls share DpxHandle and set isDpxError so that getLastError picks the matching
 * message lookup.
 */
using System;
using System.Text;

namespace Zenmerex
{
	public partial class AAL2Wrap
	{							
		# region Private Members
		
		/// <summary>
		/// Returned by both signed-field methods when FieldCount is outside 0..8, before any
		/// lower-level call is made.
		/// </summary>
		private const int POLICYFIELDCOUNTERROR = 141;
		/// <summary>
		/// Returned as soon as one of the copied signed data fields is longer than 16 characters;
		/// fields after it are not examined.
		/// </summary>
		private const int POLICYFIELDLENGTHERROR = -102;
		/// <summary>
		/// AAL2DPXInit cuts the returned name buffer into slots of AppName_Length-1 = 12
		/// characters.
		/// </summary>
		private const int AppName_Length = 13;
		private const int AppType_Length = 6;
		private const int AppSN_Length = 23;
		private const int AppMode_Length = 2;
		/// <summary>
		/// Width of one token blob: AAL2DPXGetTokenBlobs copies rows of this size, and
		/// AAL2SyncTokenBlob slices its packed buffer at multiples of it.
		/// </summary>
		private const int BlobSize_Length = 248;
		private const int PROP_RESPONSE_LENGTH = 40;
		/// <summary>
		/// AAL2GetTokenInfoEx loops over property ids from 1 up to one less than this value, i.e.
		/// 1..128.
		/// </summary>
		private const int TOKEN_PROP_NUMBER = 129;

		/// <summary>
		/// Shared result of the most recent call. Every public operation overwrites it, and
		/// getRetCode and getLastError read it, so a caller must read it before the next call.
		/// </summary>
		private int retCode;
		/// <summary>
		/// Written by reference in AAL2QAGenQABlob and later passed to AAL2DecryptQABlob. Until
		/// AAL2QAGenQABlob has run it stays 0.
		/// </summary>
		private int QABlobSize=0;
		/// <summary>
		/// Set to the buffer capacity before AAL2DPXGetStaticVector and then holds whatever the
		/// call writes back through ref.
		/// </summary>
		private int StaticVectorLen=0;
		private string Acode = null;
		private string SNsuffix = null; 
		private string QAIndexList = null;
		private string QAHashData = null;
		private string QABlob = null;
		private string StaticVector = null;
		private string QAKey = null;

		/// <summary>
		/// Builds the parameter block that every token operation receives by ref. KParms is
		/// declared without new, so each field must be assigned before the return or the code will
		/// not compile. ParmCount equals the 19 fields assigned after it.
		/// </summary>
		private static TKernelParms InitializeKernelParams() 
		{
			TKernelParms KParms;
			KParms.ParmCount = 19;
			KParms.ITimeWindow = 100;
			KParms.STimeWindow = 24;
			KParms.DiagLevel = 0;
			KParms.GMTAdjust = 0;
			KParms.CheckChallenge = 1;
			KParms.IThreshold = 0;
			KParms.SThreshold = 0;
			KParms.ChkInactDays = 0;
			KParms.DeriveVector = 0;
			KParms.SyncWindow = 6;
			KParms.OnLineSG = 0;
			KParms.EventWindow = 100;
			KParms.HSMSlotId = 0;	
			KParms.StorageKeyId = 0;	
			KParms.TransportKeyId = 0x007FFFFF;	
			KParms.StorageDeriveKey1 = 0;	
			KParms.StorageDeriveKey2 = 0;	
			KParms.StorageDeriveKey3 = 0;	
			KParms.StorageDeriveKey4 = 0;	

			return KParms;
		}
		/// <summary>
		/// Returns a handle block whose two handles are both zero.
		/// </summary>
		private static TDpxHandle InitializeDpxHandle() 
		{
			TDpxHandle DpxHandle;
			DpxHandle.DpxInitKeyHandle = 0;
			DpxHandle.UdsContextHandle = 0;				
			return DpxHandle;
		}
		/// <summary>
		/// Slices the fixed-layout info buffer into string fields at consecutive offsets. For
		/// example, TokenModel is bytes 0..5 and UseCount is bytes 6..12. The last field,
		/// TimeStepUsed, runs from 75 for 7 bytes and ends at 82, the size of the buffer
		/// AAL2GetTokenInfo passes in. Each field is decoded only up to its first zero byte.
		/// </summary>
		private static TDigipassInfo FillDigipassInfo(byte[] bDigipassInfo) 
		{
			TDigipassInfo DigipassInfo;
			// The scratch array is as long as the whole input, so each field is copied to its
			// start and the bytes after it are still zero from the previous clear.
			byte[] b = new byte[bDigipassInfo.Length];
            Array.Copy(bDigipassInfo, 0, b, 0, 6);
			DigipassInfo.TokenModel = ByteToString(b);
			// Clearing matters. If the 7-byte UseCount followed a field that left data at index 7
			// or later, a UseCount with no zero byte would decode into those leftovers.
			Array.Clear(b, 0, b.Length);
			
            Array.Copy(bDigipassInfo, 6, b, 0, 7);
			DigipassInfo.UseCount = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
            Array.Copy(bDigipassInfo, 13, b, 0, 25);
			DigipassInfo.LastTimeUsed = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
            Array.Copy(bDigipassInfo, 38, b, 0, 7);
			DigipassInfo.LastTimeShift = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 45, b, 0, 4);
			DigipassInfo.ErrorCount = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 49, b, 0, 9);
			DigipassInfo.CodeWord = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 58, b, 0, 4);
			DigipassInfo.TripleDes = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 62, b, 0, 2);
			DigipassInfo.MaxInputFields = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 64, b, 0, 3);
			DigipassInfo.ResponseLength = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 67, b, 0, 4);
			DigipassInfo.ResponseType = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 71, b, 0, 4);
			DigipassInfo.ResponseChecksum = ByteToString(b);
			Array.Clear(b, 0, b.Length);
			
			Array.Copy(bDigipassInfo, 75, b, 0, 7);
			// The last field needs no clear because the scratch array is not reused afterwards.
			DigipassInfo.TimeStepUsed = ByteToString(b);
			
			return DigipassInfo;
		}

		/// <summary>
		/// Converts each char to one byte and appends a zero terminator, so "abc" becomes
		/// {97,98,99,0}. Both null and the empty string return null rather than an array.
		/// Convert.ToByte throws OverflowException for any char above 255.
		/// </summary>
		private static byte[] StringToByte(string str) 
		{
			if ( str == null ) 
			{
				return null;
			}
			if ( str.Length == 0 ) 
			{
				return null;
			}
			byte[] bytearray = new byte[str.Length + 1];
			int i = 0;
			foreach ( char c in str.ToCharArray() ) 
			{
				bytearray[i] = Convert.ToByte(c);
				i++;
			}
			bytearray[i] = 0;
			return bytearray;
		}

		/// <summary>
		/// Same conversion as StringToByte but with no trailing zero, so "abc" becomes {97,98,99}.
		/// </summary>
		private static byte[] StringToByteUnterminated(string str) 
		{
			if ( str == null ) 
			{
				return null;
			}
			if ( str.Length == 0 ) 
			{
				return null;
			}
			byte[] bytearray = new byte[str.Length];
			int i = 0;
			foreach ( char c in str.ToCharArray() ) 
			{
				bytearray[i] = Convert.ToByte(c);
				i++;
			}
			return bytearray;
		}

		/// <summary>
		/// Decodes the bytes as ASCII and cuts at the first NUL, so {49,50,0,51} gives "12".
		/// ASCIIEncoding turns bytes above 127 into '?'. A null input returns null, and a buffer
		/// that starts with zero gives "".
		/// </summary>
		private static string ByteToString(byte[] input) 
		{
			string str = null;
			if ( input == null ) 
			{
				return str;
			}
			ASCIIEncoding encoding = new ASCIIEncoding();
			str = encoding.GetString(input);
			int nullPos;
			if ( (nullPos = str.IndexOf('\0')) != -1 ) 
			{
				str = str.Substring(0, nullPos);
			}
			return str;
		}
		# endregion
		
		# region Constructor & Destructor
		
		/// <summary>
		/// KParams is built once here and reused, passed by ref, by every token operation on this
		/// instance.
		/// </summary>
		public AAL2Wrap() 
		{
			KParams = InitializeKernelParams();
			isDpxError = false;
		}
		
		# endregion
		
		# region Public methods
		//AAL2GenerateChallenge
		//This function generates a challenge to provide to Digipass, in order to check it's time base. 
		public string AAL2GenerateChallenge(byte[] bDpData) 
		{
			// Output is decoded up to its first zero byte. ChallengeLength is filled by the call
			// but not used for decoding.
			byte[] challenge = new byte[20];
			int ChallengeLength = 0;
			string Challenge = null;

			// Marks this as a non-DPX call, so getLastError looks up the message with
			// AAL2GetErrorMsg.
			isDpxError = false;

			retCode = AAL2GenerateChallenge(bDpData, ref KParams, challenge, ref ChallengeLength);
			
			// On failure the method returns null, and the reason is available through getRetCode
			// or getLastError.
			if ( retCode== 0 ) 
			{
				Challenge = ByteToString(challenge);
			}
			return Challenge;
		}

		public string AAL2GenerateChallenge(ref string DpData) 
		{
			string Challenge = null;
			isDpxError = false;
			// An empty or null DpData becomes a null array here.
			byte[] bDpData = StringToByte(DpData);
			Challenge = AAL2GenerateChallenge(bDpData);
			// The lower-level call may update the blob in place. Copying it back into the ref
			// string lets the caller persist the new token state.
			DpData = ByteToString(bDpData);
			return Challenge;
		}

		//AAL2MXGenerateChallenge
		//This function generates a challenge to provide to the MIDentity Card. 
		public string AAL2MXGenerateChallenge(byte[] bDpData, int MXCardSequenceNumber, int NumberRows, int NumberColumns, int SecurityLevel) 
		{
			byte[] challenge = new byte[20];
			string Challenge = null;

			isDpxError = false;

			retCode = AAL2MXGenerateChallenge(bDpData, ref KParams, MXCardSequenceNumber, NumberRows, NumberColumns, SecurityLevel, challenge);
			if ( retCode== 0 ) 
			{
				Challenge = ByteToString(challenge);
			}
			return Challenge;
		}

		public string AAL2MXGenerateChallenge(ref string DpData, int MXCardSequenceNumber, int NumberRows, int NumberColumns, int SecurityLevel) 
		{
			string Challenge = null;
			isDpxError = false;
			byte[] bDpData = StringToByte(DpData);
			Challenge = AAL2MXGenerateChallenge(bDpData, MXCardSequenceNumber, NumberRows, NumberColumns, SecurityLevel);
			DpData = ByteToString(bDpData);
			return Challenge;
		}
		
		//AAL2GenPassword
		//Function to generate the response for challenge
		public string AAL2GenPassword(ref string DpData, string challenge) 
		{
			string Password = null;
			isDpxError = false;
			
			byte[] bDpData = StringToByte(DpData);
			byte[] bchallenge = StringToByte(challenge);

			Password= AAL2GenPassword(bDpData, bchallenge);
			DpData = ByteToString(bDpData);
			return Password;
		}

		public string AAL2GenPassword(byte[] bDpData, byte[] bchallenge) 
		{
			byte[] Password = new byte[20];
			string temp = null;
			isDpxError = false;

			// Note the argument order: the output buffer comes before the challenge.
			retCode = AAL2GenPassword(bDpData, ref KParams, Password, bchallenge);
			

			if ( retCode == 0) 
			{
				temp = ByteToString(Password);
			}
			return temp;
		}

		//AAL2MXGenAuthChar
		//This function generates an authentication code for the specified position of the Card...
		public string AAL2MXGenAuthChar(ref string DpData, int MXCardSequenceNumber, int RowIndex, int ColIndex) 
		{ 
			string temp = null;
			isDpxError = false;
			byte[] bDpData = StringToByte(DpData);
			temp = AAL2MXGenAuthChar(bDpData, MXCardSequenceNumber, RowIndex, ColIndex);
			DpData = ByteToString(bDpData);
			return temp;
		}

		public string AAL2MXGenAuthChar(byte[] bDpData, int MXCardSequenceNumber, int RowIndex, int ColIndex) 
		{ 
			byte[] temp = new byte[20];
			string password = null;
			byte[] hostcode= new byte[20];

			isDpxError = false;
			
			// Two 20-byte outputs are produced: the returned code and a host code kept in the
			// HostCode property.
			retCode = AAL2MXGenAuthChar(bDpData, ref KParams, MXCardSequenceNumber, RowIndex, ColIndex,temp, hostcode);
			
			if ( retCode == 0 ) 
			{
				password = ByteToString(temp);
				HostCode = ByteToString(hostcode);
			}
			else
			{
				// HostCode is reset on failure so that getHostCode never returns a value left over
				// from an earlier call.
				HostCode="";
			}

			return password;
		}

		//AAL2VerifyAll
		//This function checks the validity and performs verification of the Digipass code. 
		public int AAL2VerifyAll(byte[] bDpData, string Signature, string[] SignedDataFields, int FieldCount, int TimeValue, string EventValue) 
		{ 
			// Each field gets a 20-byte slot at offset i*20, and eight slots need 160 of the 200
			// bytes. Fields are at most 16 characters, so each slot keeps trailing zeros. For
			// example, field 2 "1234" fills bytes 40..43 and byte 44 stays 0.
			byte[] strSignedFields = new byte[200];
			int signedFieldsCount=0;
			int HostCodeLength = 0;

			isDpxError = false;
			byte[] HostCode = new byte[20];
				
			
			byte[] strEventValue = StringToByte(EventValue);
			byte[] strSignature = StringToByte(Signature);
			
			// Check to have FieldCount between 0 and  8
			if (FieldCount > 8 || FieldCount < 0)
			{
				retCode = POLICYFIELDCOUNTERROR;
				return retCode;
			}
			// Only min(FieldCount, array length) strings are copied. With FieldCount 5 and two
			// strings, slots 2..4 stay zero while FieldCount 5 is still passed on. A null array
			// throws NullReferenceException, but only after the FieldCount range check.
			if (SignedDataFields.Length > FieldCount)
				signedFieldsCount = FieldCount;
			else
				signedFieldsCount = SignedDataFields.Length;
			for (int i=0;i<signedFieldsCount;i++)
			{
				int j=0;
				// Check for each signed data fields that the size is not bigger than 16
				if (SignedDataFields[i].Length > 16)
				{
					retCode = POLICYFIELDLENGTHERROR;
					return retCode;
				}
				foreach ( char c in SignedDataFields[i].ToCharArray() ) 
				{
					// j stays at or below 15 because of the length check above, so the write never
					// reaches the next slot.
					strSignedFields[i*20+j] = Convert.ToByte(c);
					j++;
				}
			}
			retCode = AAL2VerifyAll(bDpData, ref KParams, strSignature, strSignedFields, FieldCount, TimeValue, strEventValue, HostCode, ref HostCodeLength);
			// A host code is kept only when the call succeeds and reports a nonzero length;
			// otherwise HostCode becomes "".
			if ( retCode== 0 && HostCodeLength != 0) 
			{
				this.HostCode = ByteToString(HostCode);
			}
			else 
			{
				this.HostCode = "";
			}
			return retCode;
		}

		public int AAL2VerifyAll(ref String DpData, String Signature, String[] SignedDataFields, int FieldCount, int TimeValue, String EventValue) 
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2VerifyAll(bDpData, Signature, SignedDataFields, FieldCount, TimeValue, EventValue);
			DpData = ByteToString(bDpData);
			return retCode;
		}
		//AAL2VerifyPassword
		//This function checks the validity and performs verification of the Digipass code and returns an encrypted host_code in plus.
		public int AAL2VerifyPassword(byte[] bDpData, string Password, string Challenge) 
		{
			byte[] strPassword;
			byte[] strChallenge;
			byte[] HostCode = new byte[20];
			int HostCodeLength = 0;
			isDpxError = false;

			strPassword = StringToByte(Password);
			strChallenge = StringToByte(Challenge);

			// The Ex variant is used because it also returns a host code and its length.
			retCode = AAL2VerifyPasswordEx(bDpData, ref KParams, strPassword, strChallenge, HostCode, ref HostCodeLength);
			if ( retCode== 0 && HostCodeLength != 0) 
			{
				this.HostCode = ByteToString(HostCode);
			}
			else 
			{
				this.HostCode = "";
			}
			return retCode;
		}

		public int AAL2VerifyPassword(ref string DpData, string Password, string Challenge) 
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2VerifyPassword(bDpData, Password, Challenge);
			DpData = ByteToString(bDpData);
			return retCode;
		}

		//AAL2MXVerifyPassword
		//This function verify response generated by MIDentity card.
		public int AAL2MXVerifyPassword(byte[] bDpData, int MXCardSequenceNumber, string Challenge, string Password) 
		{

			byte[] strPassword;
			byte[] strChallenge;
			byte[] hostcode = new byte[20];

			isDpxError = false;
			strPassword= StringToByte(Password);
			strChallenge = StringToByte(Challenge);
			retCode = AAL2MXVerifyPassword(0, bDpData, ref KParams, MXCardSequenceNumber, strChallenge, strPassword, hostcode);
			
			if ( retCode== 0 ) 
			{
				this.HostCode = ByteToString(hostcode);
			}
			else 
			{
				this.HostCode = "";
			}
			return retCode;
		}

		public int AAL2MXVerifyPassword(ref string DpData, int MXCardSequenceNumber, string Challenge, string Password) 
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2MXVerifyPassword(bDpData, MXCardSequenceNumber, Challenge, Password);
			DpData = ByteToString(bDpData);
			return retCode;
		}

		/// <summary>
		/// Returns the host code from the most recent verify or auth-char call, or "" after a
		/// failed one.
		/// </summary>
		public string getHostCode() 
		{
			return this.HostCode;
		}
		
		//AAL2VerifySignature
		//This function performs verification of the signature on WYSIWYS variables.
		public int AAL2VerifySignature(byte[] bDpData, string Signature, string[] SignedDataFields, int FieldCount, int DeferredSignatureDate) 
		{
			// 160 bytes is exactly eight 20-byte slots, the most the FieldCount check allows.
			byte[] strSignedFields = new byte[160];
			int signedFieldsCount= 0;

			byte[] strSignature = StringToByte(Signature);

			isDpxError = false;
			// Check to have FieldCount between 0 and  8
			if (FieldCount > 8 || FieldCount < 0)
			{
				retCode = POLICYFIELDCOUNTERROR;
				return retCode;
			}
			if (SignedDataFields.Length > FieldCount)
				signedFieldsCount = FieldCount;
			else
				signedFieldsCount = SignedDataFields.Length;
			for (int i=0;i<signedFieldsCount;i++)
			{
				int j=0;
				// Check for each signed data fields that the size is not bigger than 16
				if (SignedDataFields[i].Length > 16)
				{
					retCode = POLICYFIELDLENGTHERROR;
					return retCode;
				}
				foreach ( char c in SignedDataFields[i].ToCharArray() ) 
				{
					strSignedFields[i*20+j] = Convert.ToByte(c);
					j++;
				}
			}
			retCode= AAL2VerifySignature(bDpData, ref KParams, strSignature, strSignedFields, FieldCount, DeferredSignatureDate);
			return retCode;
		}
		public int AAL2VerifySignature(ref string DpData, string Signature, string[] SignedDataFields, int FieldCount, int DeferredSignatureDate) 
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2VerifySignature(bDpData, Signature, SignedDataFields, FieldCount, DeferredSignatureDate);
			DpData = ByteToString(bDpData);
			return retCode;
		}
		//AAL2GenActivationCodeEx
		//Function to generate the activation code to secure the loading process by Zenmerex® IDENTIKEY® Server.  
		public int AAL2GenActivationCodeEx(byte[] bDpData, string StaticVectorIn, string QAKey, string Alea, int ActivationFormat) 
		{
			byte [] SVIn, CESharedSecretData, Alea1;
			// These locals shadow the Acode and SNsuffix fields; the fields are written through
			// this. only on success.
			byte [] SNsuffix = new byte[14];
			byte [] Acode = new byte[60];
			isDpxError = false;
			SVIn = StringToByte(StaticVectorIn);
			CESharedSecretData = StringToByte(QAKey);
			Alea1 = StringToByte(Alea);
		  
			retCode= AAL2GenActivationCodeEx(bDpData, ref KParams, SVIn, CESharedSecretData, Alea1, ActivationFormat, SNsuffix, Acode);
			// On failure the fields keep their previous values, so getActivationCode and
			// getSerialNumber can return results from an earlier call.
			if(retCode == 0) 
			{
				this.Acode  = ByteToString(Acode);
				this.SNsuffix = ByteToString(SNsuffix);
			}
			return retCode;
		}
		public int AAL2GenActivationCodeEx(ref string DpData, string StaticVectorIn, string QAKey, string Alea, int ActivationFormat) 
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2GenActivationCodeEx(bDpData, StaticVectorIn, QAKey, Alea, ActivationFormat);
			DpData = ByteToString(bDpData);
			return retCode;
		}
		public string getActivationCode() 
		{
			return Acode;
		}
		public string getSerialNumber() 
		{
			return SNsuffix;

		}
		//AAL2QAGenQAHashData
		//Generate a QA unit lock up table according to the token challenge/response QA table. 
		public int AAL2GenQAHashData(string aQABlob, int SecurityLevel) 
		{
			byte [] Ablob = StringToByte(aQABlob);
			byte[] IndexList = new byte[10];
			byte[] QAHashChunk = new byte[32];
			isDpxError = false;
			// On success the index list and hash chunk are decoded into fields that getQAIndexList
			// and getQAHashData return.
			retCode = AAL2QAGenQAHashData(Ablob, SecurityLevel, IndexList, QAHashChunk);
			if(retCode == 0) 
			{
				this.QAIndexList = ByteToString(IndexList);
				this.QAHashData = ByteToString(QAHashChunk);
			}
			return retCode;
		}
		public string getQAIndexList() 
		{
			return this.QAIndexList;
		}

		public string getQAHashData() 
		{
			return this.QAHashData;
		}
		//AAL2QAGenQABlob
		//Build the QA Blob. For the activation purpose, the QA Blob must be encrypted by token.
		public int AAL2QAGenQABlob(int QANb, string aQAList, string aUserID) 
		{
			byte[] QAList = StringToByte(aQAList);
			byte[] UserID = StringToByte(aUserID);
			byte[] tmpBlob = new byte[83];
			isDpxError = false;
			// QABlobSize is written by reference even when the call fails. The blob text itself is
			// stored only on success.
			retCode = AAL2QAGenQABlob(QANb, QAList, UserID, tmpBlob,  ref this.QABlobSize);
			if(retCode == 0) 
			{
				this.QABlob = ByteToString(tmpBlob);
			}
			return retCode;
		}

		//AAL2QADecryptQABlob
		//Decrypt a QA Blob.
		public int AAL2DecryptQABlob(byte[] bDpData , string Challenge, string EncryptedQABlob) 
		{
			byte [] bchallenge = StringToByte(Challenge);
			byte[] QAEblob = StringToByte(EncryptedQABlob);
			byte[] QABlob = new byte[83];
			isDpxError = false;
			// Passes the size recorded by the last AAL2QAGenQABlob call on this instance, or 0 if
			// there was none.
			retCode = AAL2QADecryptQABlob(bDpData,ref KParams, bchallenge, QAEblob, QABlob, this.QABlobSize);
			if(retCode == 0) 
			{
				this.QABlob = ByteToString(QABlob);
			}
			return retCode;
		}
		/// <summary>
		/// DpData is taken by value here, so the converted bytes are not returned to the caller.
		/// </summary>
		public int AAL2DecryptQABlob(string DpData , string Challenge, string EncryptedQABlob) 
		{
			byte[] bDpData = StringToByte(DpData);
			retCode= AAL2DecryptQABlob(bDpData, Challenge, EncryptedQABlob);
			DpData = ByteToString(bDpData);
			return retCode;
		}
		public string getQABlob() 
		{
			return QABlob;
		}
		public int getQABlobSize() 
		{
			return QABlobSize;
		}

		//AAL2GenQAKey
		//Generate QAkey using the unencrypted QA Blob, randomly selecting in the spare QA Hash Data the unlock key.
		public int AAL2QAGenQAKey(string IndexList, string HashList, string UsereID) 
		{
			byte[] QAIndexList= StringToByte(IndexList);
			byte[] QAHashList= StringToByte(HashList);
			byte[] UserID = StringToByte(UsereID);	
			byte[] Key = new byte[64];
	
			isDpxError = false;
			retCode = AAL2GenQAKey(QAIndexList, QAHashList, UserID, Key);
			if(retCode == 0) 
			{
				// The key is decoded from a 64-byte buffer up to its first zero byte.
				this.QAKey = ByteToString(Key);
			}
			return retCode;
		}
		public string getQAKey() 
		{
			return QAKey;
		}

		//AAL2DPXInit
		//Function to be called before any "AAL2DPX***" functions.
		public string[] AAL2DPXInit(string FileName, string InitKey, ref int AppCount, ref int DigipassCount) 
		{
			byte[] Filename, Key;
			byte[] ApplNames = new byte[256];
			string[] list = null;
			
			// Marks a DPX call, so getLastError uses AAL2DPXGetErrorMsg.
			isDpxError= true;
			 Filename= StringToByte(FileName);
			 Key = StringToByte(InitKey);
			retCode= AAL2DPXInit(ref DpxHandle, Filename, Key, ref AppCount, ApplNames, ref DigipassCount);
			
			
						
			if ( retCode == 0 ) 
			{
				String strn = ByteToString(ApplNames);
				// The decoded name buffer is cut into 12-character slots: with AppCount 2, the
				// names are characters 0..11 and 12..23. If the decoded text is shorter than
				// AppCount*12, Substring throws ArgumentOutOfRangeException. On failure the method
				// returns null.
				list= new String[AppCount];
				for (int i=0; i<AppCount; i++)
				{
					list[i]= strn.Substring(i*(AppName_Length-1), (AppName_Length-1));
				}
			}
			
			return list;
		}

		//AAL2DPXInitEx
		//Function to be called before any "AAL2DPX***" functions.
		public String[] AAL2DPXInit(string FileName, string InitKey, string OperKey, String AdminKey, ref int AppCount, ref int DigipassCount) 
		{
			byte[] Filename, Key, OKey, AKey;
			byte[] ApplNames = new byte[256];
			String[] list = null;
			
			isDpxError= true;
			 Filename= StringToByte(FileName);
			 Key = StringToByte(InitKey);
			 OKey = StringToByte(OperKey);
			 AKey = StringToByte(AdminKey);

			// Same as AAL2DPXInit but also passes the operator and admin keys; the name list is
			// split the same way.
			retCode= AAL2DPXInitEx(ref DpxHandle, Filename, Key, OKey, AKey, ref AppCount, ApplNames, ref DigipassCount);
		
			if ( retCode == 0 ) 
			{
				String strn = ByteToString(ApplNames);
				list= new String[AppCount];
				for (int i=0; i<AppCount; i++)
				{
					list[i]= strn.Substring(i*(AppName_Length-1), (AppName_Length-1));
				}
			}
			return list;
		}
		//AAL2DPXGetStaticVector
		//Library call to retrieve the static vector and return it as part of the predecessed text.
		public int AAL2DPXGetStaticVector()
		{
			byte[] temp=new byte[113];
			// The capacity goes in through the ref argument, and getStaticVectorLen later reports
			// whatever the call wrote back.
			this.StaticVectorLen=113;
			isDpxError= true;

			retCode = AAL2DPXGetStaticVector(ref DpxHandle, ref KParams, temp, ref this.StaticVectorLen);

			if(retCode==0)
			{
				this.StaticVector= ByteToString(temp);
			}
			return retCode;
		}
		public string getStaticVector() 
		{
			return StaticVector;
		}
		public int getStaticVectorLen()
		{
			return StaticVectorLen;
		}
		//AAL2DPXGetToken
		//Library call to retrieve a single token instance, as the predecessed AAL2DPXGetTokenBlobs2 has in mind multi-token transfers.
		public TDigipass AAL2DPXGetToken(string AppliName)
		{
			byte[] SN= new byte[AppSN_Length];
			byte[] Type=new byte[AppType_Length];
			byte[] Mode= new byte[3];
			byte[] Blob= new byte[249];

			isDpxError= true;
			
			byte[] appname = StringToByte(AppliName);

			retCode= AAL2DPXGetToken(ref DpxHandle, ref KParams,appname, SN, Type, Mode, Blob);

			// The result is filled whether or not the call succeeded, so callers check getRetCode
			// before using it.
			TDigipass DP= new TDigipass();
			DP.SerialNumber= ByteToString(SN);
			DP.Mode= ByteToString(Mode);
			DP.Type= ByteToString(Type);
			DP.DpData= ByteToString(Blob);
			// bDpData refers to the same array that was filled by the call, not to a copy.
			DP.bDpData= Blob;
			return DP;
		}

		//AAL2DPXGetTokenBlobs
		//Library call to retrieve multiple  token instances.
		public TDigipass[] AAL2DPXGetTokenBlobs(ref int AppCount)
		{
			int i=0;
			byte[] Type= new byte[AppType_Length];
			byte[] SN= new byte[AppSN_Length];
			byte[] Mode = new byte[AppMode_Length];
			byte[] Blob= new byte[BlobSize_Length];

			// The 2-D buffers are sized from the incoming AppCount. The call receives AppCount by
			// ref, and the loop below runs over the value it holds afterwards.
			byte[,] SerialNo= new byte[AppCount,AppSN_Length];
			byte[,] Authmode= new byte[AppCount,AppMode_Length];
			byte[,] dpData = new byte[AppCount,BlobSize_Length];
			TDigipass[] list= new TDigipass[AppCount];
			isDpxError= true;
		
			retCode= AAL2DPXGetTokenBlobs(ref DpxHandle, ref KParams, ref AppCount,SerialNo, Type, Authmode, dpData);
			
			// Unlike the single-token call, the results are unpacked without first checking
			// retCode.
			for ( i=0;i<AppCount;i++)
			{
				// Row i is copied into scratch arrays that are reused for every entry. That is why
				// the blob is cloned below, while the string fields are already independent
				// copies.
				for ( int j=0;j<AppSN_Length; j++)
				{
					SN[j] = SerialNo[i,j];
				}
								
				for ( int j=0;j<AppMode_Length; j++)
				{
					Mode[j] = Authmode[i,j];
				}

				for ( int j=0;j<BlobSize_Length; j++)
				{
					Blob[j] = dpData[i,j];
				}

				list[i].SerialNumber= ByteToString(SN);
				list[i].Mode= ByteToString(Mode);
				// Type comes from one shared buffer, so every entry gets the same type string.
				list[i].Type= ByteToString(Type);
				list[i].DpData= ByteToString(Blob);
				list[i].bDpData = (byte[])Blob.Clone();
			}
			return list;
		}
		//AAL2DPXClose
		//Function to be called after completion of AAL2 library.
		public int AAL2DPXClose()
		{
			isDpxError= true;
			// Uses the DpxHandle that AAL2DPXInit filled.
			retCode= AAL2DPXClose(ref DpxHandle);
			
			return retCode;
		}

		//AAL2Unlock
		//Initiates token unlock procedure.
		public string AAL2Unlock(byte[] bDpData, string RandomNumber)
		{
			byte[] bRandomnb;
			// The unlock code is decoded from a 17-byte buffer; on failure the method returns
			// null.
			byte[] UnlockCode= new byte[17];

			string UnlockCode1 = null;
			bRandomnb = StringToByte(RandomNumber);
			
			isDpxError= false;

			retCode= AAL2Unlock(bDpData, ref KParams, bRandomnb, UnlockCode);
			if (retCode == 0)
			{
				UnlockCode1 = ByteToString(UnlockCode);
			}
			return UnlockCode1;
		}

		public string AAL2Unlock(ref string DpData, string RandomNumber)
		{
			byte[] bDpData = StringToByte(DpData);
			string sValue = AAL2Unlock(bDpData, RandomNumber);
			DpData = ByteToString(bDpData);
			return sValue;
		}

		//AAL2ResetTokenInfo
		//This function is not used for administration purposes but is meant to reset one token to its known state. 
		public int AAL2ResetTokenInfo(byte[] bDpData)
		{
			isDpxError= false;
			retCode= AAL2ResetTokenInfo(bDpData, ref KParams);
			
			return retCode;
		}

		public int AAL2ResetTokenInfo(ref string DpData)
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2ResetTokenInfo(bDpData);
			DpData = ByteToString(bDpData);
			return retCode;
		}

		//AAL2ResetStaticPassword
		//Function to disable digipass static password
		public int AAL2ResetStaticPassword(byte[] bDpData)
		{
			isDpxError= false;
			retCode= AAL2ResetStaticPassword(bDpData, ref KParams);
			
			return retCode;
		}
		public int AAL2ResetStaticPassword(ref string DpData)
		{
			byte[] bDpData = StringToByte(DpData);
			retCode = AAL2ResetStaticPassword(bDpData);
			DpData = ByteToString(bDpData);
			return retCode;
		}

		//AAL2ChangeStaticPassword
		//This function is used for loading a new static password into a token
		public int AAL2ChangeStaticPassword(byte[] bDpData, string Password1, string Password2)
		{
			byte[] Password1b = StringToByte(Password1);
			byte[] Password2b = StringToByte(Password2);

			isDpxError= false;
			retCode= AAL2ChangeStaticPassword(bDpData, ref KParams, Password1b, Password2b);

			return retCode;
		}

		public int AAL2ChangeStaticPassword(ref string DpData, string Password1, string Password2)
		{
			byte[] bDpData = StringToByte(DpData);
			retCode= AAL2ChangeStaticPassword(bDpData, Password1, Password2);

			DpData = ByteToString(bDpData);
			return retCode;
		}

		//AAL2ChangeEncryptedStaticPassword
		//This function is used for loading a Encrypted static password into a token
		public int AAL2ChangeEncryptedStaticPassword(byte[] bDpData, string Challenge, string CESPR)
		{
			byte[] Challengeb = StringToByte(Challenge);
			byte[] CESPRb = StringToByte(CESPR);

			isDpxError= false;
			retCode= AAL2ChangeEncryptedStaticPassword(bDpData, ref KParams, Challengeb, CESPRb);

			return retCode;
		}

		public int AAL2ChangeEncryptedStaticPassword(ref string DpData, string Challenge, string CESPR)
		{
			byte[] bDpData = StringToByte(DpData);
			isDpxError=false;
			retCode= AAL2ChangeEncryptedStaticPassword(bDpData, Challenge, CESPR);

			DpData = ByteToString(bDpData);

			return retCode;
		}

		//AAL2SyncTokenAndHost
		//Function to perform Synchronization of challenge/response time-based Digipasses 
		public int AAL2SyncTokenAndHost(byte[] bDpData, string Response1In, string aChallenge1In, string aResponse2In, string aChallenge2In)
		{
			int SyncResult=0;
			byte[] ResponseB = StringToByte(Response1In);
			byte[] Chall1B = StringToByte(aChallenge1In);
			byte[] Resp2B = StringToByte(aResponse2In);
			byte[] Chall2B = StringToByte(aChallenge2In);

			isDpxError= false;
			// The sync result is returned directly and is not stored in retCode.
			SyncResult= AAL2SyncTokenAndHost(bDpData, ref KParams, ResponseB, Chall1B, Resp2B, Chall2B);

			return SyncResult;
		}

		public int AAL2SyncTokenAndHost(ref string DpData, string Response1In, string aChallenge1In, string aResponse2In, string aChallenge2In)
		{
			int SyncResult=0;
			byte[] bDpData = StringToByte(DpData);
			SyncResult= AAL2SyncTokenAndHost(bDpData, Response1In, aChallenge1In, aResponse2In, aChallenge2In);

			DpData = ByteToString(bDpData);
			return SyncResult;
		}

		//AAL2SyncTokenBlobEx
		//Function to perform sync token blob procedure for time-based Digipasses.
		public int AAL2SyncTokenBlob(string[] DpData, int appl_count)
		{
			// Joins appl_count blobs into one string, converts it with a trailing zero, syncs,
			// then cuts the buffer back into 248-byte pieces. Entry i is bytes i*248..i*248+247,
			// so each input string is expected to be exactly 248 characters. The result is not
			// stored in retCode.
			int SyncResult=0;
			string dpdata1="";
			byte[] temp = new byte[BlobSize_Length];

			isDpxError = false;
			for(int i=0; i< appl_count;i++)
			{
				dpdata1= dpdata1 + DpData[i];
			}

			byte[] dpData = StringToByte(dpdata1);
			SyncResult= AAL2SyncTokenBlobEx(dpData, appl_count, ref KParams);


			if (SyncResult == 0)
			{
				// DpData entries are replaced only on success; on failure the array is left as the
				// caller passed it.
				for (int i=0;i<appl_count;i++)
				{
					for (int j=0;j<BlobSize_Length;j++)
						temp[j] = dpData[j+i*BlobSize_Length];
				
					DpData[i] = ByteToString(temp);
				}
			}
			return SyncResult;

		}

		//AAL2GetTokenInfo
		//Function to retrieve several pieces of relevant property information regarding the token settings and use.
		public TDigipassInfo AAL2GetTokenInfo(byte[] bDpData)
		{
			// 82 bytes matches the layout FillDigipassInfo reads. The buffer is decoded even when
			// the call fails.
			byte[] DPInfo= new byte[82];
			TDigipassInfo D1;
			isDpxError = false;
			retCode = AAL2GetTokenInfo(bDpData, ref KParams, DPInfo);


			D1 = FillDigipassInfo(DPInfo);
			return D1;
		}
		/// <summary>
		/// DpData is taken by value, so nothing is written back.
		/// </summary>
		public TDigipassInfo AAL2GetTokenInfo(string DpData)
		{
			byte[] bDpData = StringToByte(DpData);
			TDigipassInfo D1 = AAL2GetTokenInfo(bDpData);
			return D1;
		}
		//AAL2GetTokenProperty
		public string AAL2GetTokenProperty(byte[] bDpData, int Property)
		{
			// On failure this returns "" rather than null, unlike the other string-returning
			// methods.
			string strValue="";
			byte[] byteValue = new byte[PROP_RESPONSE_LENGTH];
			isDpxError = false;
			retCode = AAL2GetTokenProperty(bDpData, ref KParams, Property, byteValue);
			if ( retCode== 0 ) 
			{
				strValue = ByteToString(byteValue);
			}

			return strValue;
		}
		public string AAL2GetTokenProperty(string DpData, int Property)
		{
			byte[] bDpData = StringToByte(DpData);
			string sValue = AAL2GetTokenProperty(bDpData, Property);
			return sValue;
		
		}
		//AAL2GetTokenInfoEx
		public TDigipassInfoEx AAL2GetTokenInfoEx(byte[] bDpData)
		{
			string strValue="";
			TDigipassInfoEx D1= new TDigipassInfoEx();
			isDpxError= false;
			// Queries properties 1..128 one at a time. Each query overwrites retCode, so after the
			// loop retCode holds the result for property 128. A failed property leaves its field
			// at its default.
			for ( int i=1; i<TOKEN_PROP_NUMBER; i++)
			{
				strValue = this.AAL2GetTokenProperty(bDpData, i);
				retCode= this.getRetCode();
				if ( retCode == 0 )
				{
					// Only ids 1..13, 15..22, 32, 64 and 128 are mapped. Id 14 and all other ids
					// are ignored.
					switch(i)
					{
						case 1:
							D1.TokenModel = strValue;
							break;
						case 2:
							D1.UseCount = strValue;
							break;
						case 3:
							D1.LastTimeUsed = strValue;
							break;
						case 4:
							D1.LastTimeShift = strValue;
							break;
						case 5:
							D1.TimeBasedAlgo = strValue;
							break;
						case 6:
							D1.PinSupported = strValue;
							break;
						case 7:
							D1.UnlockSupported = strValue;
							break;
						case 8:
							D1.PinChangedOn = strValue;
							break;
						case 9:
							D1.PinChForced = strValue;
							break;
						case 10:
							D1.PinLength = strValue;
							break;
						case 11:
							D1.PinMinLen = strValue;
							break;
						case 12:
							D1.VirtualTokenGracePeriod = strValue;
							break;
						case 13:
							D1.VirtualTokenRemUse = strValue;
							break;
						case 14:
							break;
						case 15:
							D1.VirtualTokenType = strValue;
							break;
						case 16:
							D1.LastResponseType = strValue;
							break;
						case 17:
							D1.ErrorCount = strValue;
							break;
						case 18:
							D1.EventValue = strValue;
							break;
						case 19:
							D1.SyncWindow = strValue;
							break;
						case 20:
							D1.lastEventValue = strValue;
							break;
						case 21:
							D1.PinEnable = strValue;
							break;
						case 22:
							D1.EventBaseAlgo = strValue;
							break;
						case 128:
							D1.PrimTokenEnable = strValue;
							break;
						case 32:
							D1.VirtualTokenSup = strValue;
							break;
						case 64:
							D1.VirtualTokenEnable = strValue;
							break;
						default:
							break;
					
					}
				}
			}
			return D1;
		}
		public TDigipassInfoEx AAL2GetTokenInfoEx(string DpData)
		{
			byte[] bDpData = StringToByte(DpData);
			TDigipassInfoEx D1 = AAL2GetTokenInfoEx(bDpData);
			return D1;
		}
		//AAL2SetTokenProperty
		public int AAL2SetTokenProperty(ref string DpData, int Property, int PropertyValue)
		{
			byte[] bDpData = StringToByte(DpData);
			retCode= AAL2SetTokenProperty(bDpData, Property, PropertyValue);
			DpData= ByteToString(bDpData);

			return retCode;
		}

		/// <summary>
		/// This is the byte[] overload; the ref-string overload above converts DpData, delegates
		/// here, and writes the bytes back.
		/// </summary>
		public int AAL2SetTokenProperty(byte[] bDpData, int Property, int PropertyValue)
		{
			isDpxError= false;
			retCode= AAL2SetTokenProperty(bDpData, ref KParams, Property, PropertyValue);

			return retCode;
		}

		public int getRetCode()
		{
			return this.retCode;
		}
		/// <summary>
		/// Looks up the message for the stored retCode and chooses the DPX or non-DPX lookup
		/// according to isDpxError. The 512-byte buffer is decoded up to its first zero byte.
		/// </summary>
		public string getLastError()
		{
			string error = null;
			byte[] errorMsg = new byte[512];
			if (!isDpxError)
			{
				AAL2GetErrorMsg(retCode,errorMsg);
			}
			else
			{
				AAL2DPXGetErrorMsg(retCode,errorMsg);
			}
			error = ByteToString(errorMsg);
			return error;
		}

		/// <summary>
		/// The code is given by the caller, but the lookup family still follows isDpxError from the
		/// most recent call.
		/// </summary>
		public string getError(int returnCode)
		{
			string error = null;
			byte[] errorMsg = new byte[512];
			if (!isDpxError)
			{
				AAL2GetErrorMsg(returnCode,errorMsg);
			}
			else
			{
				AAL2DPXGetErrorMsg(returnCode,errorMsg);
			}
			error = ByteToString(errorMsg);
			return error;
		}

		/// <summary>
		/// Always uses the DPX message lookup, whatever call came last.
		/// </summary>
		public string getDPXError(int DPXreturnCode)
		{
			string error = null;
			byte[] errorMsg = new byte[512];
			AAL2DPXGetErrorMsg(DPXreturnCode,errorMsg);
			error = ByteToString(errorMsg);
			return error;
		}
		# endregion
	}
}
