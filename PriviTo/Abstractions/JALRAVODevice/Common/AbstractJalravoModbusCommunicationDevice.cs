/*
 * Carries Modbus register reads and writes, and bootloader sessions, over a byte stream that
 * subclasses supply through SendBytes and ReceiveByte. Reads and writes are split into packets
 * sized from MaxPacketSize, and each packet goes through Transact. Transact clears the shared
 * receive buffer, sends, and waits until the current completion predicate, checked on every
 * received byte, signals the reset event or the timeout elapses. Bootloader sessions swap in a
 * byte-stuffed framing and a different predicate. One semaphore serializes Modbus transactions
 * against whole bootloader sessions, and the bootmode flag lets the stuffed transaction run only
 * while a session holds that semaphore.
 */
using System.Data;
using System.Diagnostics;
using System.IO.Ports;
using PriviTo.Abstractions.Core;
using PriviTo.Abstractions.Ehx;
using PriviTo.Abstractions.Enumerations;
using PriviTo.Abstractions.FirmwareUpdater;
using PriviTo.Abstractions.Services;

namespace PriviTo.Abstractions.JALRAVODevice.Common
{
	internal abstract class AbstractJalravoModbusCommunicationDevice : AbstractJalravoGenericDevice, IJalravoModbusCommunicationDevice
	{
		/// <summary>
		/// Held for one Modbus transaction or for a whole bootloader session, so the two framings
		/// never use the receive buffer at the same time.
		/// </summary>
		private readonly SemaphoreSlim _mutex = new(1);
		private readonly AsyncManualResetEvent _manualResetEvent = new();
		/// <summary>
		/// Filled by ReceiveByte and cleared by Send; every transaction reads its reply from here.
		/// </summary>
		private readonly IList<byte> _receivedBytes = new List<byte>();
		private SequenceState _currentState = SequenceState.Normal;
		/// <summary>
		/// Swapped per transaction; the default never completes, so bytes arriving outside a
		/// transaction only accumulate.
		/// </summary>
		private Func<bool> _transactionCompleted = () => false;
		private const double DEFAULT_BOOTLOADER_COMMUNICATION_TIMEOUT = 5.0;

		private readonly IModbusCommunicationPacketService _modbusCommunicationPacketService = new ModbusCommunicationPacketService();

		private bool _bootmodeSequenceInitiated;

		public abstract uint MaxPacketSize { get; }

		protected abstract void SendBytes(IEnumerable<byte> bytesToSend);

		protected override async Task<IEnumerable<short>> AbstractRead(ushort startAddress, uint range)
		{
			// Reads full chunks of maxSize, then one final chunk for the remainder. Example with
			// maxSize 100 and range 250: the loop reads offsets 0 and 100, and the tail is 250 %
			// 100 = 50 registers at offset 200. When range is an exact multiple the tail is a full
			// chunk, so 300 reads offsets 0, 100 and 200.
			int maxSize = ResponsePacket.MaxPacketSizeToMaxNumberOfParameters((int)MaxPacketSize);
			var result = new List<short>();

			// range - maxSize is computed as a signed long, so any range up to maxSize skips the
			// loop and is read only by the final packet.
			for (int i = 0; i < range - maxSize; i += maxSize)
			{
				var packet = _modbusCommunicationPacketService.CreateGetterFor((ushort)(startAddress + i), (ushort)maxSize);
				var returnedPacket = await Transact(packet);
				result.AddRange(_modbusCommunicationPacketService.ValuesFromGetPacket(returnedPacket));
			}

			long lastRange = range % maxSize;
			lastRange = lastRange == 0 ? maxSize : lastRange;

			long lastAddress = startAddress + range - lastRange;

			var finalPacket = _modbusCommunicationPacketService.CreateGetterFor((ushort)lastAddress, (ushort)lastRange);
			var finalReturnedPacket = await Transact(finalPacket);
			result.AddRange(_modbusCommunicationPacketService.ValuesFromGetPacket(finalReturnedPacket));

			return result;
		}

		protected override async Task AbstractWrite(ushort startAddress, IEnumerable<short> values)
		{
			int maxSize = QueryPacket.MaxPacketSizeToMaxNumberOfParameters((int)MaxPacketSize);
			var valuesAsArray = values as short[] ?? values.ToArray();
			var range = valuesAsArray.Length;

			// Same chunking as AbstractRead: full slices first, then a tail slice ending at the
			// last value. Each reply must echo the written start address, or the write stops with
			// an exception and earlier chunks stay written.
			for (int i = 0; i < range - maxSize; i += maxSize)
			{
				var arrayOfValues = valuesAsArray.ToList().GetRange(i,maxSize);
				var packet = _modbusCommunicationPacketService.CreateSetterFor((ushort)(startAddress + i), (ushort)arrayOfValues.Count, arrayOfValues.ToArray());
				var returnedPacket = await Transact(packet);
				if (!_modbusCommunicationPacketService.VerifyWriteResponse(returnedPacket, (ushort)(startAddress + i)))
				{
					throw new CommunicationErrorException("CRC Error from Modbus");
				}
			}

			int lastRange = range % maxSize;
			lastRange = lastRange == 0 ? maxSize : lastRange;

			int lastAddress = startAddress + range - lastRange;

			List<short> lastArrayOfValues = valuesAsArray.ToList().GetRange(range - lastRange, lastRange);
			var lastPacket = _modbusCommunicationPacketService.CreateSetterFor((ushort)lastAddress, (ushort)lastArrayOfValues.Count, lastArrayOfValues.ToArray());
			var lastReturnedPacket = await Transact(lastPacket);
			if (!_modbusCommunicationPacketService.VerifyWriteResponse(lastReturnedPacket, (ushort)lastAddress))
			{
				throw new CommunicationErrorException("CRC Error from Modbus");
			}
		}

		private async Task<ResponsePacket> Transact(QueryPacket queryPacket)
		{
			await _mutex.WaitAsync();

			try
			{
				if (ConnectionState != JALRAVOConnectionState.CONNECTED)
				{
					throw new CommunicationErrorException("Device no longer connected");
				}	

				// Completes either when the expected reply length has arrived or on a 5-byte
				// Modbus exception reply, whose function code is the request's plus 128.
				_transactionCompleted = () =>
				{
					if(_receivedBytes.Count == queryPacket.ResponseLength)
					{
						return true;
					}

					if(_receivedBytes.Count == 5 && _receivedBytes[1] == 128 + queryPacket.Bytes.ElementAt(1))
					{
						return true;
					}

					return false;
				};

				// Started before Send so the reset event is cleared before any reply byte can set
				// it.
				var taskWaitForCompletionOrTimeout = waitForCompletionOrTimeout();
				
				Send(queryPacket.Bytes.ToArray());

				// False means the predicate did not match within CommunicationTimeout seconds.
				if (!await taskWaitForCompletionOrTimeout)
				{
					throw new TimeoutException();
				}

                // The response copies the shared buffer, which the next Send clears.
                return new ResponsePacket(_receivedBytes);
            }
            catch (Exception e)
            {
                // Logged and rethrown; the finally block still releases the semaphore.
                Debug.WriteLine(e);
                throw;
            }
            finally
            {
				_mutex.Release();
			}
		}

		private void Send(byte[] message)
		{
			_receivedBytes.Clear();
			SendBytes(message);
		}

		private async Task<byte[]> BootloadTransactByteStuffEnabled(byte[] message)
		{
			// Valid only inside PingBootloader or AbstractBootloader, which set this flag while
			// holding the semaphore.
			if (!_bootmodeSequenceInitiated)
			{
				throw new InvalidOperationException("Bootloader has not been initialized and/or resources are not locked");
			}

			_transactionCompleted = () => EndOfStuffedBytesSequence();
			// Reset so a half-seen escape left over from an earlier exchange does not carry over.
			_currentState = SequenceState.Normal;

			var taskWaitForCompletionOrTimeout = waitForCompletionOrTimeout();

			Send(RALinkMessageConstruction(message));

			if (!await taskWaitForCompletionOrTimeout) throw new TimeoutException();

			// The predicate has already collapsed doubled 0xFF bytes. This scan cuts the copy just
			// after the first 0xFF followed by 0xFC, 0xFD or 0xFE, dropping any bytes that arrived
			// after that terminator.
			List<byte> receivedBytes = _receivedBytes.ToList();
			int realLength = _receivedBytes.Count;
			for (var i = 1; i < receivedBytes.Count; i++)
			{
				if (receivedBytes[i - 1] == 255)
				{
					if (receivedBytes[i] == 252 || receivedBytes[i] == 253 || receivedBytes[i] == 254)
					{
						realLength = i + 1;
						break;
					}
				}
			}

			return receivedBytes.GetRange(0, realLength).ToArray();
		}

		/// <summary>
		/// Doubles every 0xFF except the second-to-last byte, so a trailing 0xFF-plus-terminator
		/// pair is sent once. Example: 01 FF 02 FF FD becomes 01 FF FF 02 FF FD. The buffer needs
		/// at least one byte, because the do-while reads buffer[0] before it checks the length.
		/// </summary>
		private byte[] RALinkMessageConstruction(byte[] buffer)
		{
			int count = 0;
			List<byte> stuffedBytes = new List<byte>();

			do
			{
				stuffedBytes.Add(buffer[count]);

				if (count != buffer.Length - 2)
					if (buffer[count] == 0xFF)
						stuffedBytes.Add(0xFF);

				count++;
			} while (count < buffer.Length);

			return stuffedBytes.ToArray();
		}

		private bool EndOfStuffedBytesSequence()
		{
			// Runs after each byte is appended, so only the newest byte is examined; the state
			// records whether the byte before it was an unpaired 0xFF.
			byte lastByte = _receivedBytes.Last();

			switch (_currentState)
			{
				case SequenceState.Normal:
					if (lastByte == 0xFF)
						_currentState = SequenceState.EscapeSequence;
					break;
				case SequenceState.EscapeSequence:

					_currentState = SequenceState.Normal;

					switch (lastByte)
					{
						case 0xFC:
						case 0xFD:
						case 0xFE:
							return true;
						case 0xFF:
							// A doubled 0xFF is data: the second copy is removed from the buffer,
							// leaving a single 0xFF.
							_receivedBytes.RemoveAt(_receivedBytes.Count - 1);
							break;
					}

					break;
			}

			return false;
		}

		private enum SequenceState
		{
			Normal,
			EscapeSequence
		};

		/// <summary>
		/// Clears the event, then waits for it or for CommunicationTimeout seconds, whichever comes
		/// first.
		/// </summary>
		private async Task<bool> waitForCompletionOrTimeout()
		{
			_manualResetEvent.Reset();
			Task task = _manualResetEvent.WaitAsync();

			await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(CommunicationTimeout)));
			
			// A faulted wait is rethrown with its inner exception rather than reported as a
			// timeout.
			if (task.IsFaulted)
			{
				throw task.Exception?.InnerException ?? task.Exception ?? new Exception("Error in Wait Task");
			}
			
			// IsCompleted is also true for faulted tasks, so it is checked only after the fault
			// case.
			return task.IsCompleted;
		}

		/// <summary>
		/// Subclasses call this for each incoming byte; it appends the byte and signals the waiter
		/// once the active predicate is satisfied.
		/// </summary>
		protected void ReceiveByte(byte byteToReceive)
		{
			_receivedBytes.Add(byteToReceive);

			if (_transactionCompleted())
			{
				_manualResetEvent.Set();
			}
		}

		protected void TransactError()
		{
			// Hands the exception to the reset event; waitForCompletionOrTimeout rethrows it if
			// the wait task ends faulted.
			_manualResetEvent.Throw(new Exception("Modbus Transaction Error"));
		}

		public override async Task<bool> PingBootloader()
		{
			// Checked before taking the semaphore, so a ping during a running session fails at
			// once instead of waiting.
			if (_bootmodeSequenceInitiated)
			{
				throw new ConstraintException("Bootloader sequence is currently running");
			}

			var raLinkDownloader = new RaLinkDownLoader(BootloadTransactByteStuffEnabled);

			await _mutex.WaitAsync();
			try
			{
				// The flag is set only after the semaphore is held, and cleared before it is
				// released.
				_bootmodeSequenceInitiated = true;
				return await raLinkDownloader.PingBootloader();
			}
			finally
			{
				_bootmodeSequenceInitiated = false;
				_mutex.Release();
			}
		}

		protected override async Task AbstractBootloader(
			EhxData ehxData, 
			IProgress<double> progressReporter,
			CancellationToken cancellationToken)
		{
			var bootloader = new ModbusFirmwareUpdater(
				progressReporter,
				ehxData, 
				cancellationToken,
				BootloadTransactByteStuffEnabled);

			// If this wait is cancelled, the exception leaves before any session state changes.
			await _mutex.WaitAsync(cancellationToken);

			// The session runs with a 5-second timeout; the previous value is restored in finally,
			// even on failure or cancellation.
			double oldTimeout = CommunicationTimeout;
            try
			{
				CommunicationTimeout = DEFAULT_BOOTLOADER_COMMUNICATION_TIMEOUT;
				_bootmodeSequenceInitiated = true;
				await bootloader.Bootload();
			}
			finally
			{
				CommunicationTimeout = oldTimeout;
				_bootmodeSequenceInitiated = false;
				_mutex.Release();
			}
		}
	}
}
