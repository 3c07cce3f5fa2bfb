using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Proxy.Mono.Common.EvvorioDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.EvvorioCom;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Common.EvvorioClipboard
{
	/// <summary>
	/// Base for host-side data objects. Files named by remote FileContents entries are deleted when
	/// the object is disposed.
	/// </summary>
	public abstract class ProxyDataObjectForMacHost : ProxyDataObject, IDisposable
	{
		bool disposed = false;

		List<Tuple<string, int>> errors_;
		int nNextError_ = 0;

		// data necessary for streaming files from the host
		System.IO.Stream fileStream_ = null;

		/// <summary>
		/// Hides the base Dispose. The disposed flag turns the later finalizer call into a no-op.
		/// </summary>
		public new void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Each delete failure is logged and does not stop the remaining files from being deleted.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			if (disposing)
				fileStream_?.Dispose();

			foreach (FormatEtc fmtetc in formats_)
			{
				if (fmtetc.format_ == 49157 && !fmtetc.local_)
				{
					if (fmtetc.data_ is not null)
					{
						// these files are messed up because they're UTF-16 encoded by default on Windows
						string filename = Encoding.Unicode.GetString(fmtetc.data_, 0, fmtetc.data_.Count());
						try
						{
							System.IO.File.Delete(filename);
						}
						catch (Exception e)
						{
							Log.WriteError(0x80000000ul, "ProxyDataObjectForMac.Dispose caught exception trying to delete file {0}: {1}", filename, e);
						}
					}
				}
			}

			disposed = true;
		}

		~ProxyDataObjectForMacHost()
		{
			Dispose(false);
		}

		/// <summary>
		/// Returns null if the file cannot be opened. The error is logged, not thrown, so callers
		/// must check for null.
		/// </summary>
		protected override System.IO.Stream GetWriteStreamForFile(string filename)
		{
			System.IO.Stream outputStream = null;
			try
			{
				outputStream = System.IO.File.Create(filename);
			}
			catch (Exception e)
			{
				Log.WriteError(0x80000000ul, "GetWriteStreamForFile: Create({0}) threw exception {1}", filename, e);
			}

			return outputStream;
		}

		/// <summary>
		/// IDs from 49153 up must match what RegisterFormat returns; change both together.
		/// </summary>
		public override string FormatName(uint format)
		{
			switch (format)
			{
				case 1:
					return "Text";
				case 7:
					return "OEMText";
				case 13:
					return "UnicodeText";
				case 2:
					return "Bitmap";
				case 8:
					return "DeviceIndependentBitmap";
				case 49155:
					return "Csv";
				case 49153:
					return "Rich Text Format";
				case 49154:
					return "HTML Format";
				case 15:
					return "FileDrop";
				case 49156:
					return "FileGroupDescriptorW";
				case 49157:
					return "FileContents";
				case 49158:
					return "Preferred DropEffect";
				case 49159:
					return "Performed DropEffect";
				default:
					return "Invalid Format";
			}
		}

		/// <summary>
		/// Text and OEMText decode as ASCII, so bytes above 127 become '?'. Bitmap formats return
		/// null, the same as absent data. Unlisted formats come back as a MemoryStream over the raw
		/// bytes.
		/// </summary>
		public override object FormatValue(FormatEtc fmtetc)
		{
			if (fmtetc.data_ is null)
				return null;

			switch (fmtetc.format_)
			{
				case 1:
					return Encoding.ASCII.GetString(fmtetc.data_);
				case 7:
					return Encoding.ASCII.GetString(fmtetc.data_);
				case 13:
					return Encoding.Unicode.GetString(fmtetc.data_);
				case 2:
					return null;
				case 8:
					return null;
				case 15:
					return DropFiles.GetDropFiles(fmtetc.data_).names;
				default:
					return new MemoryStream(fmtetc.data_);
			}
		}

		/// <summary>
		/// Order matters: "\r\n" and "\n\r" must be replaced before a lone "\r", or each pair would
		/// become two newlines. For example, "a\r\nb" becomes "a\nb".
		/// </summary>
		string FormatMacLineEndings(string str)
		{
			// replace any '\r\n' with '\n'
			return str
				.Replace("\r\n", "\n")	// Windows
				.Replace("\n\r", "\n")	// Irritating
				.Replace("\r", "\n")	// Mac OS 9 (pre 2000) <3, but why not
				.Replace("\0", "");		// Remove stray nulls
		}

		/// <summary>
		/// Normalising first keeps an existing "\r\n" from turning into "\r\r\n".
		/// </summary>
		string FormatWindowsLineEndings(string str)
		{
			// replace any '\n' with '\r\n'
			return FormatMacLineEndings(str).Replace("\n", "\r\n");
		}

		List<Tuple<string, int>> Errors
		{
			get
			{
				if (errors_ is null)
					errors_ = new List<Tuple<string, int>>();

				return errors_;
			}
		}

		#region IProxyDataObjectBase

		public override int BeginEnumErrors()
		{
			nNextError_ = 0;

			return 0;
		}

		/// <summary>
		/// Returns 0 with one record per call, then 1 once the list is exhausted. BeginEnumErrors
		/// restarts from the first error.
		/// </summary>
		public override int EnumNextError(out Record record)
		{
			record = null;

			if (nNextError_ < Errors.Count())
			{
				var error = Errors[nNextError_++];

				record = new();
				record.AddField(GetFieldIndex(ClipboardErrorSchema, "message"), error.Item1);
				record.AddField(GetFieldIndex(ClipboardErrorSchema, "hresult"), error.Item2);
				return 0;
			}
			else
			{
				return 1;
			}
		}

		public override int EndEnumErrors()
		{
			nNextError_ = 0;

			return 0;
		}

		/// <summary>
		/// Unknown names map to uint.MaxValue.
		/// </summary>
		public override uint RegisterFormat(string formatName)
		{
			if (formatName == "HTML Format")
				return 49154u;
			else if (formatName == "Rich Text Format")
				return 49153u;
			else if (formatName == "Csv")
				return 49155u;
			else if (formatName == "FileGroupDescriptorW")
				return 49156u;
			else if (formatName == "FileContents")
				return 49157u;
			else if (formatName == "Preferred DropEffect")
				return 49158u;
			else if (formatName == "Performed DropEffect")
				return 49159u;
			else
				return uint.MaxValue;
		}

		/// <summary>
		/// Only FileContents is supported; any other format throws. Only one file stream can be
		/// open at a time, so EndEnumData must run before the next BeginEnumData.
		/// </summary>
		public override int BeginEnumData(FormatEtc fmtetc)
		{
			if (fmtetc.format_ == 49157)
			{
				// only one stream of contents
				if (fileStream_ is not null)
					return unchecked((int)0x80004005); // E_FAIL

				byte[] filenameBytes = base.RetrieveData(fmtetc);
				if (filenameBytes is not null)
				{
					try
					{
						string filename = Encoding.Unicode.GetString(filenameBytes);

						// If the result is not a ProxyFileSystemInfo, fi is null. The resulting
						// exception is caught below and its HResult returned.
						ProxyFileSystemInfo fi = GetFileSystemInfo(filename) as ProxyFileSystemInfo;

						if (!fi.Exists)
							return unchecked((int)0x80070002); // ERROR_FILE_NOT_FOUND, Unable to find file
						else if (fi.Length > uint.MaxValue)
							return unchecked((int)0x8007000E); // E_OUTOFMEMORY, Not enough storage space to open the file

						fmtetc.size_ = (uint)fi.Length;

						// open a data stream onto the file
						fileStream_ = GetReadStreamForFile(filename);
					}
					catch (Exception e)
					{
						Log.WriteError(0x80000000ul, "BeginEnumData: caught exception {0}", e);
						return e.HResult;
					}
				}
				else
				{
					return unchecked((int)0x80004005); // E_FAIL
				}
			}
			else
			{
				throw new NotImplementedException();
			}

			return 0;
		}

		/// <summary>
		/// Returns null when no stream is open, at the end of the file, or when a read throws. A
		/// short read returns only the bytes read. Read errors are logged, not rethrown.
		/// </summary>
		public override byte[] EnumNextData(int n)
		{
			if (fileStream_ is null)
				return null;

			byte[] data = null; // default is no more data

			try
			{
				byte[] moreData = new byte[n];
				int read = fileStream_.Read(moreData, 0, n);
				if (read > 0)
				{
					Array.Resize(ref moreData, read);
					data = moreData;
				}
			}
			catch (Exception e)
			{
				Log.WriteError(0x80000000ul, "EnumNextData: caught exception {0}", e);
			}

			return data;
		}

		/// <summary>
		/// Requires the stream opened by BeginEnumData. Clearing it lets the next BeginEnumData
		/// open another file.
		/// </summary>
		public override int EndEnumData()
		{
			fileStream_.Close();
			fileStream_.Dispose();
			fileStream_ = null;

			return 0;
		}

		InstanceLogger instanceLogger;

		#region ILogger

		public override Proxy.Mono.Utility.EvvorioLog.InstanceLogger Log
		{
			get
			{
				if (instanceLogger is null)
                {
					instanceLogger = new InstanceLogger(Debug.Log, this);
                }

				return instanceLogger;
			}
		}

		#endregion

		#endregion
	}

	//=============================================================================
	//
	// class ProxyFileSystemInfo
	//
	// Description:
	//		A FileSystemInfo that simply represents the existence and length of a file.
	//=============================================================================

	public class ProxyFileSystemInfo : FileSystemInfo
	{
		/// <summary>
		/// Represents a missing file. BeginEnumData checks Exists before it reads Length.
		/// </summary>
		public ProxyFileSystemInfo()
		{
			Exists = false;
		}

		public ProxyFileSystemInfo(string name, long length)
		{
			Name = name;
			Length = length;
			Exists = true;
		}

		public override string Name { get; }

		public long Length { get; }

		public override bool Exists { get; }

		public override void Delete()
		{
			throw new System.NotImplementedException();
		}
	}
}
