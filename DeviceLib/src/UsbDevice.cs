using System;
using System.IO;

namespace DeviceLib
{
	/// <summary>
	/// A HID device reached through whole reports, report ID in byte 0. Each handle is its own
	/// stream from the function given to the constructor, and a stream only receives the reports
	/// that arrive while it is open, so open the read handle before writing a command that answers.
	/// </summary>
	public class UsbDevice
	{
		private readonly Func<Stream> openStream;
		private Stream readStream;
		private Stream writeStream;

		/// <param name="inputReportByteLength">length of the reports written to the device</param>
		/// <param name="outputReportByteLength">length of the reports read from the device</param>
		public UsbDevice(int productID, int inputReportByteLength, int outputReportByteLength, Func<Stream> openStream)
		{
			ProductID = productID;
			InputReportByteLength = inputReportByteLength;
			OutputReportByteLength = outputReportByteLength;
			this.openStream = openStream;
		}

		public int ProductID { get; private set; }
		public int InputReportByteLength { get; private set; }
		public int OutputReportByteLength { get; private set; }
		public bool IsReadHandleOpened { get { return readStream != null; } }
		public bool IsWriteHandleOpened { get { return writeStream != null; } }

		public void OpenHandle(HandleType handleType)
		{
			if (handleType == HandleType.Read)
			{
				readStream = readStream ?? openStream();
			}
			else
			{
				writeStream = writeStream ?? openStream();
			}
		}

		/// <summary>
		/// Closes and reopens the handle, which drops the reports still waiting on it.
		/// </summary>
		public void ResetHandle(HandleType handleType)
		{
			CloseHandle(handleType);
			OpenHandle(handleType);
		}

		public void CloseHandle(HandleType handleType)
		{
			if (handleType == HandleType.Read)
			{
				readStream?.Dispose();
				readStream = null;
			}
			else
			{
				writeStream?.Dispose();
				writeStream = null;
			}
		}

		public void WriteBufferToDevice(byte[] buffer)
		{
			writeStream.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Waits for the next report and reads it into the buffer.
		/// </summary>
		public void ReadBufferFromDevice(ref byte[] buffer)
		{
			readStream.Read(buffer, 0, buffer.Length);
		}
	}
}
