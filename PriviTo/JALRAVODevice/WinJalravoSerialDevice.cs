/*
 * Drives one serial port at 115200 baud with no parity, passing each received byte to the base
 * class's ReceiveByte and writing outgoing bytes straight to the port. Connect and Disconnect run
 * the blocking open or close on a thread-pool task and bring its outcome back through a
 * TaskCompletionSource. ConnectionState is updated around each step. Name and Guid are both the
 * port name, which is what the serial adapter matches devices on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using PriviTo.Abstractions.JALRAVODevice.Common;
using PriviTo.Abstractions.Core;
using PriviTo.Abstractions.Enumerations;

namespace PriviTo.JALRAVODevice;

internal class WinJalravoSerialDevice : AbstractJalravoSerialDevice
{
    private readonly SerialPort _port;

    public WinJalravoSerialDevice(string portName)
    {
        _port = new SerialPort(portName, (int)UartBaudrate.BAUD_115p2k, Parity.None);
    }

    public override string Name => _port.PortName;
    public override string Guid => _port.PortName;

    public override UartBaudrate Baudrate
    {
        get => (UartBaudrate) _port.BaudRate;
        // Changing the rate on an open port discards input already buffered, because those bytes
        // arrived at the old rate.
        set
        {
            _port.BaudRate = (int) value;
            if (_port.IsOpen)
                _port.DiscardInBuffer();
        }
    }

    public override async Task<bool> Connect()
    {
        var tcs = new TaskCompletionSource<bool>();
            
        ConnectionState = JALRAVOConnectionState.CONNECTING;
            
        Task.Factory.StartNew(() =>
        {
            try
            {
                if(!_port.IsOpen)
                    _port.Open();
                
                // The handler is subscribed only after Open succeeds, so no handler is attached
                // when opening throws.
                _port.DataReceived += onDataReceived;
                
                ConnectionState = JALRAVOConnectionState.CONNECTED;
                
                tcs.SetResult(true);
            }
            catch(Exception ex)
            {
                Debug.WriteLine("Error while opening port: " + ex.Message);
                tcs.SetException(ex);
            }
        });

        // A failure inside the task reaches this await through the TaskCompletionSource; the state
        // then falls back to DISCONNECTED and the exception is rethrown to the caller.
        try
        {
            await tcs.Task;
            ConnectionState = JALRAVOConnectionState.CONNECTED;

        }
        catch
        {
            ConnectionState = JALRAVOConnectionState.DISCONNECTED;

            throw;
        }

        return true;
    }

    public override async Task Disconnect()
    {
        var tcs = new TaskCompletionSource<object?>();

        ConnectionState = JALRAVOConnectionState.DISCONNECTING;

        Task.Factory.StartNew(() =>
        {
            try
            {
                if (_port.IsOpen)
                    _port.Close();

                _port.DataReceived -= onDataReceived;
                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error while opening port: " + ex.Message);
                tcs.SetException(ex);
            }
        });

        try
        {
            await tcs.Task;
        }
        finally
        {
            ConnectionState = JALRAVOConnectionState.DISCONNECTED;
        }
    }

    private void onDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
    {
        // Runs on the port's event thread and drains every available byte, calling ReceiveByte
        // once per byte; the IsOpen check ends the loop if the port closes partway through.
        while (_port.IsOpen && _port.BytesToRead != 0)
            ReceiveByte((byte) _port.ReadByte());
    }

    protected override void SendBytes(IEnumerable<byte> bytesToSend)
    {
        var payload = bytesToSend.ToArray();
        // The enumerable is first turned into an array so the whole payload goes out in a single
        // Write call.
        _port.Write(payload, 0, payload.Length);
    }
}
