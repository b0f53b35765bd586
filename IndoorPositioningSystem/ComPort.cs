using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using IndoorPositioningSystem.Helper;
using Racelogic.Core;
using ZylSoft.Serial;

namespace IndoorPositioningSystem
{
	//-------------------------------------------------------------------//
	// Cut down version of the port used in CaNTTY for basic port communication
	//-------------------------------------------------------------------//
	// ReSharper disable once InconsistentNaming
	internal class ComPort : IDisposable
	{
		#region Declarations

		// ReSharper disable once InconsistentNaming
		private const Int32 rxBufferSize = 131072; //128k

		/// <summary>
		/// A response needs at least 10 bytes before its header can be read: the length field sits
		/// in bytes 4 to 7, and the CRC check starts at byte 8.
		/// </summary>
		private readonly Int32 MinimumResponseLength = 10;
		private readonly Object ReadIndexLock = new Object();
		private readonly Object ReturnedDataLock = new Object();
		private readonly Object WriteIndexLock = new Object();
		/// <summary>
		/// Ring buffer filled by OnDataReceived and drained by the parser thread; ReadIndex and
		/// WriteIndex wrap to zero at rxBufferSize.
		/// </summary>
		private readonly Byte[] receivedDataBuffer = new Byte[rxBufferSize];

		private List<Byte> CrcString = new List<Byte>();
		private Boolean receivedResponse;
		private Int32 readIndex;
		private Int32 writeIndex;

		private AutoResetEvent ParserResetEvent = new AutoResetEvent(false);
		// ReSharper disable once InconsistentNaming
		private Action<Queue<Byte>> LiveDataParser;
		private Boolean parseLiveData;
		private Object parseLiveDataLock = new Object();


		/// <summary>
		/// Volatile so the parser thread's loop sees the false written by ClosePortAndCleanup.
		/// </summary>
		private volatile Boolean ParsingRequired;

		#endregion Declarations

		#region Private properties

		private Object PortLock { get; set; } = new Object();

		private Queue<Byte> ReturnedData { get; set; } = new Queue<Byte>(1024);

		internal Int32 MaxRxCount { get; private set; }

		internal SerialPort Port { get; private set; }

		/// <summary>
		/// Bytes waiting between the read and write indices, counting wrap-around. Example: write
		/// 100, read 131000 gives 100 + 131072 - 131000 = 172.
		/// </summary>
		internal Int32 RxCount
		{
			get
			{
				// ReSharper disable once PossibleLossOfFraction
				Int32 rxCount = (writeIndex >= readIndex) ? writeIndex - readIndex : writeIndex + rxBufferSize - readIndex;
				if (rxCount > MaxRxCount)
				{
					MaxRxCount = rxCount;
				}
				return rxCount;
			}
		}

		private Boolean CrcError { get; set; }

		internal Boolean IsOpen => Port.ConnectedTo != SerialCommPort.None;

		private Thread ParserThread { get; set; }

		private Int32 ReadIndex
		{
			set
			{
				lock (ReadIndexLock)
				{
					// Any value at or past the buffer end becomes 0, so the ReadIndex++ in
					// ParseData wraps to the start.
					readIndex = (value < rxBufferSize) ? value : 0;
				}
			}
			get { return (readIndex); }
		}

		private Int32 WriteIndex
		{
			set
			{
				lock (WriteIndexLock)
				{
					writeIndex = (value < rxBufferSize) ? value : 0;
				}
			}
			get { return (writeIndex); }
		}

		#endregion Private properties

		#region Constructors and deconstructors

		public ComPort(Action<Queue<Byte>> liveDataParser)
		{
			LiveDataParser = liveDataParser;
			//Initalise the SerialPort - this relies on a custom DLL ZylSerialPort.dll - 
			//make sure this is referenced in the project. Note: in this file a custom-made
			//function is used to write to the Serial Port - no buffering issues this way.
			Port = new SerialPort
			{
				UnlockKey = "YOUR_UNLOCK_KEY",
				Port = SerialCommPort.None,
				BaudRate = SerialBaudRate.Baud115200,
				StopBits = SerialStopBits.Bits1,
				DataWidth = SerialDataWidth.Bits8,
				HardwareFlowControl = SerialHardwareFlowControl.NoFlowControl,
				ParityCheck = false,
				ParityBits = SerialParityBits.No,
				EnableDtrOnOpen = true,
				AutoReceive = false,
				Interval = 2
			};
			//This is an experiment that creates a separate thread for parsing of the returned string.
			ParserThread = new Thread(ParseData)
			{
				Name = "ParserThread"
			};
			ParsingRequired = true;
			ParserThread.Start();
		}

		#endregion Constructors and deconstructors

		#region Public properties

		public Boolean ParseLiveData
		{
			get => parseLiveData;
			set
			{
				//Clear the possible existing Rx buffers when switch from the minimum response mode to the live mode
				lock (parseLiveDataLock)
				{
					parseLiveData = value;
					// The flush discards any partial response so the new mode does not parse bytes
					// gathered under the old one.
					FlushRxTx();
				}
			}
		}

		#endregion Public properties

		#region Internal methods

		internal Boolean ClosePort()
		{
			Boolean closed = true;
			if (IsOpen)
			{
				try
				{
					//Stop the data received event handler when it is no longer required since
					//CaNTTY opens the com port only when required and then closed straight away
					UnSubscribeToDataReceived();
					// Keeps flushing until the ring buffer stays empty, because bytes can still
					// arrive after the handler is unsubscribed.
					while (RxCount > 0)
					{
						FlushRxTx();
						Thread.Sleep(10);
					}
					lock (PortLock)
					{
						Port.Close();
					}
				}
				catch (Exception)
				{
					closed = false;
				}
			}
			return (closed);
		}

		internal void ClosePortAndCleanup()
		{
			// Clear the flag before setting the event, so that the parser wakes, sees false and
			// leaves its loop.
			ParsingRequired = false;
			ParserResetEvent.Set();
			ClosePort();
		}

		//Attempts to extract a response from the rxd data and store it in crcString
		//returns true if a complete response is extracted
		internal Boolean ExtractResponse(Queue<Byte> returnedData, List<Byte> crcString)
		{
			Boolean responseExtracted = false;
			Int32? messageLength = null;
			//Extract some key data to determine how long the response will be
			//Keep more data than is required in case the response has changed
			if (crcString.Count < MinimumResponseLength)
			{
				if (returnedData.Count + crcString.Count >= MinimumResponseLength)
				{
					while (crcString.Count < MinimumResponseLength && returnedData.Count > 0)
					{
						// AppendIfValidElseClear can restart the list while a header is being
						// built, so the count may fall back to zero here.
						crcString = crcString.AppendIfValidElseClear(returnedData.Dequeue());
					}
					//We should now have enough data to check for a header and extract the length of the message
					if (crcString.Count >= MinimumResponseLength)
					{
						messageLength = GetMessageLength(crcString);
						responseExtracted = WaitForResponse(returnedData, crcString, messageLength);
					}
				}
			}
			else
			{
				messageLength = GetMessageLength(crcString);
				responseExtracted = WaitForResponse(returnedData, crcString, messageLength);
			}
			return responseExtracted;

		}

		internal Int32? GetMessageLength(List<Byte> crcString)
		{
			if (crcString.Count >= MinimumResponseLength)
			{
				// The total frame length is 8 header bytes plus the little-endian 32-bit length in
				// bytes 4 to 7. Example: bytes 4 to 7 of 0A 00 00 00 give 8 + 10 = 18.
				return 8 + (crcString[7] << 24) + (crcString[6] << 16) + (crcString[5] << 8) + crcString[4];
			}
			return null;
		}

		internal Boolean OpenPort(String portName = null)
		{
			Boolean opened = false;
			try
			{
				if (IsOpen)
				{
					ClosePort();
				}
				if (!String.IsNullOrWhiteSpace(portName))
				{
					// Sets the port to use
					Port.Port = SerialPort.StringToSerialCommPort(portName);
				}
				//Try and open port 5 times
				for (Int32 i = 0; i < 5; i++)
				{
					Port.Open();
					// ReSharper disable once InvertIf
					if (IsOpen)
					{
						//Add an event handler when the data is received
						SubscribeToDataReceived();
						opened = true;
						break;
					}
					Thread.Sleep(200);
				}
			}
			catch
			{
				// ignored
			}
			return (opened);
		}

		// ReSharper disable once InconsistentNaming
		internal TxDataResult Timeout(Int32 timeoutMilliSeconds)
		{
			// This returns Success only when the parser sets receivedResponse within the timeout;
			// a CRC failure seen during the wait turns a timeout into CrcError.
			TxDataResult txSuccess = TxDataResult.Success;
			Int64 time = DateTime.Now.Ticks;
			Boolean timeoutNotReached = true;
			TimeSpan timeoutSpan = TimeSpan.FromMilliseconds(timeoutMilliSeconds);
			while (!receivedResponse && timeoutNotReached)
			{
				Thread.Sleep(1);
				if (TimeSpan.FromTicks(DateTime.Now.Ticks - time) > timeoutSpan)
				{
					timeoutNotReached = false;
					txSuccess = CrcError ? TxDataResult.CrcError : TxDataResult.Timeout;
				}
			}
			return (txSuccess);
		}
		
		internal TxDataResult TxData(Byte[] data, out List<Byte> response, Int32 timeoutMilliSeconds = 500, Boolean forceSuccess = false)
		{
			TxDataResult txSuccess = TxDataResult.TxFail;
			response = new List<Byte>();
			if (data != null && data.Length > 0)
			{
				if (IsOpen)
				{
					// The flush comes before clearing receivedResponse and before sending, so
					// stale bytes or an earlier CRC error cannot satisfy this request.
					FlushRxTx();
					receivedResponse = false;
					// ReSharper disable once RedundantIfElseBlock
					if (Port.SendByteArray(data) == data.Length)
					{
						txSuccess = forceSuccess ? TxDataResult.Success : Timeout(timeoutMilliSeconds);
						// ReSharper disable once InvertIf
						if (txSuccess == TxDataResult.Success)
						{
							//Check that an ACK received
							response = new List<Byte>(CrcString);
							if (response.Count >= 4)
							{
								// Byte 0 is 'A' for an ACK or 'N' for a NAK. Byte 2 must echo byte
								// 2 of the sent command, otherwise the ACK belongs to another
								// command.
								if (response[0] == 'A')
								{
									// ReSharper disable once PossibleNullReferenceException
									txSuccess = (response[2] == data[2]) ? TxDataResult.Success : TxDataResult.ResponseError; //ACK for different cmd
								}
								else if (response[0] == 'N')
								{
									txSuccess = TxDataResult.Nak;
								}
							}
							else
							{
								txSuccess = TxDataResult.ResponseError; //CRC error?
							}
						}
						else
						{
							// On timeout, the raw bytes from the start of the ring buffer up to
							// writeIndex are returned for inspection.
							response = new List<Byte>(writeIndex);
							for (Int32 i = 0; i < writeIndex; i++)
							{
								response.Add(receivedDataBuffer[i]);
							}
						}

					}
					else
					{
						txSuccess = TxDataResult.TxFail;
					}
				}
				else
				{
					txSuccess = TxDataResult.PortClosed;
				}
			}
			else
			{
				txSuccess = TxDataResult.NoDataToSend;
			}
			return (txSuccess);
		}

		internal Boolean VerifyData(List<Byte> data)
		{
			// The CRC covers everything from byte 8 up to the end of the frame, and the count
			// passed is Count - 10, so the last 2 bytes (the little-endian CRC itself) are left
			// out.
			UInt32 calculatedCrc = Checksum.Calculate(data.GetRange(MinimumResponseLength - 2, data.Count - (MinimumResponseLength - 2)), Convert.ToUInt32(data.Count - MinimumResponseLength), PolynomialUnitType.PolynomialUnitCrc16Ccitt);
			UInt16 messageCrc = Convert.ToUInt16((data[data.Count - 1] << 8) + data[data.Count - 2]);
			return (calculatedCrc == messageCrc);
		}

		internal Boolean WaitForResponse(Queue<Byte> returnedData, List<Byte> crcString, Int32? messageLength)
		{
			Boolean responseExtracted = false;
			if (messageLength != null && (crcString.Count + returnedData.Count >= messageLength))
			{
				while (crcString.Count < messageLength && returnedData.Count > 0)
				{
					crcString.Add(returnedData.Dequeue());
				}

				// If the frame is complete but the CRC is bad, the frame is discarded and CrcError
				// is set so that Timeout reports CrcError.
				if (crcString.Count == messageLength)
				{
					//Confirm that the CRC is valid
					if (VerifyData(crcString))
					{
						responseExtracted = true;
						receivedResponse = true;
					}
					else
					{
						crcString.Clear();
						CrcError = true;
					}
				}
			}
			return (responseExtracted);
		}

		#endregion Internal methods

		#region Private methods

		private void DiscardInBuffer()
		{
			Port.ClearInputBuffer();
		}

		private void DiscardOutBuffer()
		{
			Port.ClearOutputBuffer();
		}

		private void FlushRxTx()
		{
			//Make sure the ports will accept new commands by flushing the rx and tx buffer
			if (IsOpen)
			{
				DiscardOutBuffer();
				DiscardInBuffer();
			}
			ReadIndex = 0;
			WriteIndex = 0;
			lock (ReturnedDataLock)
			{
				ReturnedData.Clear();
				CrcString.Clear();
			}
			CrcError = false;
		}

		/// <summary>
		/// Data Received event copies the received bytes into the rxd buffer
		/// and then signals the parser thread to either live parse the data or
		/// examine if it has received a respone - this method is called a few
		/// hundred times per second!
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnDataReceived(Object sender, DataEventArgs e)
		{
			lock (PortLock)
			{
				//Read into a rx buffer which has 128k bytes
				Byte[] rxBuffer = Port.ReadBuffer();
				Int32 rxLength = rxBuffer?.Length ?? 0;
				//Could be more than one transmission or part of a long IDLR read
				while (IsOpen && rxLength > 0)
				{
					// A read larger than the whole ring buffer is dropped instead of being copied.
					if (rxLength > rxBufferSize)
					{
						DiscardInBuffer();
					}
					//If there is no space left at the top of the buffer, skip round to the bottom
					else if (writeIndex + rxLength > rxBufferSize)
					{   // wrap write index
						// Split copy: the first part fills the buffer up to its end and the rest
						// goes to the start. Example: write 131000 and length 100 gives 72 bytes
						// at the end and 28 at the start.
						Int32 copyLengthFromEnd = (writeIndex + rxLength) - rxBufferSize;
						Buffer.BlockCopy(rxBuffer, 0, receivedDataBuffer, writeIndex, rxLength - copyLengthFromEnd);
						Buffer.BlockCopy(rxBuffer, rxLength - copyLengthFromEnd, receivedDataBuffer, 0, copyLengthFromEnd);
						WriteIndex = copyLengthFromEnd;
					}
					else
					{
						Buffer.BlockCopy(rxBuffer, 0, receivedDataBuffer, writeIndex, rxLength);
						WriteIndex += rxLength;
					}
					// See if there is any more data in the rxd buffer (possible that another complete rx hiddden inside the event)
					rxBuffer = Port.ReadBuffer();
					rxLength = rxBuffer?.Length ?? 0;
				}

			}

			// The parser is signalled outside PortLock, so it can run while the next event waits
			// for the lock.
			ParserResetEvent.Set();
		}

		private void ParseData()
		{
			while (ParsingRequired)
			{
				try
				{
					// The wait is for OnDataReceived or ClosePortAndCleanup; a spurious wake just
					// re-reads RxCount.
					ParserResetEvent.WaitOne();
				}
				catch (ThreadAbortException)
				{
				}

				try
				{
					Int32 newRxCount = -1;
					Boolean liveParse = false;
					lock (parseLiveDataLock)
					{
						liveParse = ParseLiveData;
					}
					//Make sure we are examining all the data in the RxD buffer in case there is
					//something buried in the middle for example a BackupEEprom record
					while (newRxCount != RxCount)
					{
						lock (ReturnedDataLock)
						{
							newRxCount = RxCount;
							for (Int32 i = 0; i < newRxCount; i++)
							{
								// ReadIndex++ goes through the setter, so the index wraps to 0 at
								// rxBufferSize.
								ReturnedData.Enqueue(receivedDataBuffer[ReadIndex++]);
							}
							//Now we have part of a response dequeued - we could also dequeue for LiveData mode
							if (!liveParse)
							{
								if (ReturnedData.Count + CrcString.Count >= MinimumResponseLength)
								{
									ExtractResponse(ReturnedData, CrcString);
								}
							}
							else
							{
								// In live mode the parser gets the shared queue while
								// ReturnedDataLock is held, and it is expected to consume the
								// bytes itself.
								LiveDataParser?.Invoke(ReturnedData);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}

		private void SubscribeToDataReceived()
		{
			// ReSharper disable once InconsistentNaming
			Port.Received += new EventHandler<DataEventArgs>(OnDataReceived);
		}

		private void UnSubscribeToDataReceived()
		{
			// ReSharper disable once InconsistentNaming
			Port.Received -= OnDataReceived;
		}

		#endregion Private methods

		#region Finalisers

		/// <summary>
		/// Closes the port and stops the parser thread
		/// </summary>
		void IDisposable.Dispose()
		{
			ClosePortAndCleanup();
		}

		#endregion Finalisers
	}
}
