// Stands in for EasyModbus.ModbusClient (no registry serves EasyModbus), with the members 133 calls:
// a Modbus TCP client (MBAP header + PDU over TCP) for function codes 1-4 (read coils, discrete
// inputs, holding registers, input registers), and the conversions of 16-bit registers into
// 32/64-bit numbers.
using System;
using System.IO;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {
        /// <summary>Which of two registers carries the high 16 bits: HighLow the first, LowHigh the second.</summary>
        public enum RegisterOrder { LowHigh = 0, HighLow = 1 }

        /// <summary>Connect, send and receive timeout in milliseconds.</summary>
        private const int TIMEOUT = 5000;

        private TcpClient tcp;
        private NetworkStream stream;
        private ushort transactionId;

        public string IPAddress { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 502;
        public byte UnitIdentifier { get; set; } = 1;

        public bool Connected => tcp != null && tcp.Connected;

        public void Connect()
        {
            Disconnect();
            tcp = new TcpClient();
            IAsyncResult pending = tcp.BeginConnect(IPAddress, Port, null, null);
            if (!pending.AsyncWaitHandle.WaitOne(TIMEOUT))
            {
                tcp.Close();
                tcp = null;
                throw new IOException("connection to " + IPAddress + ":" + Port + " timed out");
            }
            tcp.EndConnect(pending);
            tcp.ReceiveTimeout = tcp.SendTimeout = TIMEOUT;
            stream = tcp.GetStream();
        }

        public void Disconnect()
        {
            stream?.Close();
            tcp?.Close();
            stream = null;
            tcp = null;
        }

        public bool[] ReadCoils(int startingAddress, int quantity) => readBits(1, startingAddress, quantity);

        public bool[] ReadDiscreteInputs(int startingAddress, int quantity) => readBits(2, startingAddress, quantity);

        public int[] ReadHoldingRegisters(int startingAddress, int quantity) => readRegisters(3, startingAddress, quantity);

        public int[] ReadInputRegisters(int startingAddress, int quantity) => readRegisters(4, startingAddress, quantity);

        public static int ConvertRegistersToInt(int[] registers, RegisterOrder registerOrder)
        {
            return (int)combine(registers, 2, registerOrder);
        }

        public static float ConvertRegistersToFloat(int[] registers, RegisterOrder registerOrder)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes((int)combine(registers, 2, registerOrder)), 0);
        }

        public static long ConvertRegistersToLong(int[] registers, RegisterOrder registerOrder)
        {
            return (long)combine(registers, 4, registerOrder);
        }

        public static double ConvertRegistersToDouble(int[] registers, RegisterOrder registerOrder)
        {
            return BitConverter.Int64BitsToDouble((long)combine(registers, 4, registerOrder));
        }

        /// <summary>
        /// The first count registers as one unsigned number, most significant register first for HighLow, last for LowHigh.
        /// </summary>
        private static ulong combine(int[] registers, int count, RegisterOrder order)
        {
            if (registers == null || registers.Length < count)
                throw new ArgumentException(count + " registers are needed");
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                int register = order == RegisterOrder.HighLow ? registers[i] : registers[count - 1 - i];
                value = (value << 16) | (ushort)register;
            }
            return value;
        }

        private bool[] readBits(byte function, int startingAddress, int quantity)
        {
            byte[] data = request(function, startingAddress, quantity, (quantity + 7) / 8);
            bool[] bits = new bool[quantity];
            for (int i = 0; i < quantity; i++)
                bits[i] = (data[i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        private int[] readRegisters(byte function, int startingAddress, int quantity)
        {
            byte[] data = request(function, startingAddress, quantity, quantity * 2);
            int[] registers = new int[quantity];
            for (int i = 0; i < quantity; i++)
                registers[i] = (short)((data[2 * i] << 8) | data[2 * i + 1]);
            return registers;
        }

        /// <summary>
        /// Sends one read request and gives the response's data bytes; a Modbus exception response throws.
        /// </summary>
        private byte[] request(byte function, int startingAddress, int quantity, int expectedBytes)
        {
            if (!Connected)
                throw new IOException("not connected");
            if (startingAddress < 0 || startingAddress > 0xFFFF || quantity < 1 || quantity > (function <= 2 ? 2000 : 125))
                throw new ArgumentException("starting address or quantity out of range");
            ushort id = ++transactionId;
            byte[] frame =
            {
                (byte)(id >> 8), (byte)id, 0, 0, 0, 6, UnitIdentifier,
                function, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity
            };
            stream.Write(frame, 0, frame.Length);

            byte[] header = readExactly(7);
            int length = (header[4] << 8) | header[5];
            if (((header[0] << 8) | header[1]) != id || length < 2)
                throw new IOException("unexpected Modbus response");
            byte[] pdu = readExactly(length - 1);
            if (pdu[0] == (function | 0x80))
                throw new IOException("Modbus exception " + pdu[1] + " for function " + function);
            if (pdu[0] != function || pdu.Length < 2 + expectedBytes || pdu[1] < expectedBytes)
                throw new IOException("unexpected Modbus response");
            byte[] data = new byte[expectedBytes];
            Array.Copy(pdu, 2, data, 0, expectedBytes);
            return data;
        }

        private byte[] readExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("connection closed by the Modbus server");
                read += n;
            }
            return buffer;
        }
    }
}
