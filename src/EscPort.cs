/*
 * Talks to a motor controller over a serial port by exchanging CRC-checked, length-prefixed
 * packets whose payload starts with a command byte. The constructor opens the port, and
 * FindEscPorts can supply candidate port names beforehand. Each command method builds a payload,
 * and Request frames it, writes it and reads until TryExtract yields a packet whose first byte
 * matches the expected command. The receive buffer rx is shared state, guarded by the sync lock
 * held for the whole exchange. Dispose hands the port to a background thread for closing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;

namespace NorroBex
{
    // Protocolo COMM_* del firmware VESC sobre UART.
    public class EscPort : IDisposable
    {
        public const byte COMM_FW_VERSION = 0;
        public const byte COMM_GET_VALUES = 4;
        public const byte COMM_SET_MCCONF = 13;
        public const byte COMM_GET_MCCONF = 14;
        public const byte COMM_GET_MCCONF_DEFAULT = 15;
        public const byte COMM_SET_APPCONF = 16;
        public const byte COMM_GET_APPCONF = 17;

        private SerialPort port;
        public string PortName { get; private set; }

        public EscPort(string portName)
        {
            PortName = portName;
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.DtrEnable = true;
            port.RtsEnable = true;
            // Each Read in Request blocks at most this long, so Request rechecks its overall
            // timeout at least every 200 ms and can overrun it by about that much.
            port.ReadTimeout = 200;
            port.WriteTimeout = 2000;
            port.Open();
            System.Threading.Thread.Sleep(100);
            // Bytes that arrived during the 100 ms wait after opening are dropped here.
            port.DiscardInBuffer();
        }

        public bool IsOpen { get { return port != null && port.IsOpen; } }

        // ----- Descubrimiento ---------------------------------------------
        // Busca, mediante WMI, los puertos COM de los dispositivos USB
        // con el VID:PID del VESC.
        public static List<string> FindEscPorts()
        {
            List<string> res = new List<string>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_0483&PID_5740%'"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        // A device name such as "USB Serial Device (COM5)" yields "COM5". Any WMI
                        // failure is swallowed, so callers get an empty or partial list rather
                        // than an exception.
                        string name = (mo["Name"] ?? "").ToString();
                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(name, @"\((COM\d+)\)");
                        if (m.Success) res.Add(m.Groups[1].Value);
                    }
                }
            }
            catch (Exception) { }
            return res;
        }

        // ----- Framing ------------------------------------------------------
        // CRC-16/XMODEM
        public static ushort Crc16(byte[] buf, int offset, int len)
        {
            // Polynomial 0x1021, initial value 0, most significant bit first. Frame and TryExtract
            // apply it to the payload bytes only.
            ushort crc = 0;
            for (int i = 0; i < len; ++i)
            {
                crc ^= (ushort)(buf[offset + i] << 8);
                for (int j = 0; j < 8; ++j)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        public static byte[] Frame(byte[] payload)
        {
            List<byte> f = new List<byte>();
            // Layout is start byte, length, payload, CRC high byte, CRC low byte, end byte 3.
            // Payloads over 255 bytes use start byte 3 and a big-endian 16-bit length. For
            // example, payload {4} becomes 02 01 04 crcHi crcLo 03.
            if (payload.Length <= 255) { f.Add(2); f.Add((byte)payload.Length); }
            else { f.Add(3); f.Add((byte)(payload.Length >> 8)); f.Add((byte)(payload.Length & 0xFF)); }
            f.AddRange(payload);
            ushort crc = Crc16(payload, 0, payload.Length);
            f.Add((byte)(crc >> 8)); f.Add((byte)(crc & 0xFF));
            f.Add(3);
            return f.ToArray();
        }

        // Extrae un paquete completo del buffer de recepción.
        private byte[] TryExtract()
        {
            // On any bad start byte, length, end byte or CRC, only the first byte is dropped and
            // the scan restarts, so the parser resynchronises one byte at a time. It returns null
            // whenever more bytes are needed.
            while (rx.Count > 0)
            {
                byte start = rx[0];
                int lenIdx, payLen;
                if (start == 2) { if (rx.Count < 2) return null; lenIdx = 1; payLen = rx[1]; }
                else if (start == 3) { if (rx.Count < 3) return null; lenIdx = 2; payLen = (rx[1] << 8) | rx[2]; }
                else { rx.RemoveAt(0); continue; }

                if (payLen == 0 || payLen > 4096) { rx.RemoveAt(0); continue; }

                // For a short frame with a 10-byte payload: 1 + 1 + 10 + 2 + 1 = 15 bytes.
                int total = lenIdx + 1 + payLen + 2 + 1;
                if (rx.Count < total) return null;

                byte[] pay = rx.GetRange(lenIdx + 1, payLen).ToArray();
                ushort crc = (ushort)((rx[lenIdx + 1 + payLen] << 8) | rx[lenIdx + 2 + payLen]);
                byte end = rx[lenIdx + 3 + payLen];
                if (end != 3 || crc != Crc16(pay, 0, payLen)) { rx.RemoveAt(0); continue; }

                rx.RemoveRange(0, total);
                return pay;
            }
            return null;
        }

        private readonly List<byte> rx = new List<byte>();
        private readonly object sync = new object();

        public byte[] Request(byte[] payload, byte expectId, int timeoutMs)
        {
            lock (sync)
            {
                // Leftover bytes from earlier exchanges are cleared so they cannot be matched as
                // this reply.
                rx.Clear();
                try { port.DiscardInBuffer(); } catch (Exception) { }
                byte[] f = Frame(payload);
                port.Write(f, 0, f.Length);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                byte[] tmp = new byte[1024];
                while (sw.ElapsedMilliseconds < timeoutMs)
                {
                    int n = 0;
                    try { n = port.Read(tmp, 0, tmp.Length); }
                    catch (TimeoutException) { }
                    for (int i = 0; i < n; ++i) rx.Add(tmp[i]);

                    byte[] pkt;
                    while ((pkt = TryExtract()) != null)
                    {
                        // Packets whose first byte differs from expectId are consumed and skipped.
                        // The loop keeps reading until the timeout, then throws EscException.
                        if (pkt.Length > 0 && pkt[0] == expectId) return pkt;
                        // paquete de otro comando (p. ej. telemetrías) → se descarta
                    }
                }
                throw new EscException("El controlador no responde (comando " + expectId + ").");
            }
        }

        // ----- Comandos -----------------------------------------------------
        public FwInfo GetFwVersion()
        {
            byte[] r = Request(new byte[] { COMM_FW_VERSION }, COMM_FW_VERSION, 1500);
            if (r.Length < 4) throw new EscException("Respuesta de versión demasiado corta.");
            FwInfo fw = new FwInfo();
            // Reply layout: command byte, major, minor, a zero-terminated hardware name, then 12
            // UUID bytes. If fewer than 12 bytes follow the name, Uuid stays all zeros.
            fw.Major = r[1]; fw.Minor = r[2];
            int i = 3;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            while (i < r.Length && r[i] != 0) sb.Append((char)r[i++]);
            i++; fw.HwName = sb.ToString();
            fw.Uuid = new byte[12];
            if (i + 12 <= r.Length) Array.Copy(r, i, fw.Uuid, 0, 12);
            return fw;
        }

        public Values GetValues()
        {
            byte[] r = Request(new byte[] { COMM_GET_VALUES }, COMM_GET_VALUES, 1500);
            // 29 bytes is the minimum length for the voltage field at offsets 27–28 to be
            // readable.
            if (r.Length < 29) throw new EscException("Respuesta de valores demasiado corta.");
            Values v = new Values();
            // Fields are big-endian. Temperatures and voltage are in tenths, so bytes 01 2C give
            // 300, which becomes 30.0.
            v.TempFet   = I16(r, 1) / 10.0;
            v.TempMotor = I16(r, 3) / 10.0;
            v.Rpm       = I32(r, 23);
            v.Voltage   = I16(r, 27) / 10.0;
            return v;
        }

        // Los blobs de configuración se leen/escriben como datos opacos.
        private byte[] GetBlob(byte cmd)
        {
            byte[] r = Request(new byte[] { cmd }, cmd, 3000);
            // The leading command byte is stripped, so the caller receives only the configuration
            // bytes.
            byte[] b = new byte[r.Length - 1];
            Array.Copy(r, 1, b, 0, b.Length);
            return b;
        }
        private void SetBlob(byte cmd, byte[] blob)
        {
            byte[] p = new byte[blob.Length + 1];
            p[0] = cmd;
            Array.Copy(blob, 0, p, 1, blob.Length);
            // Success only means a reply with the same command byte arrived in time. Its contents
            // are ignored.
            Request(p, cmd, 6000);
        }
        public byte[] GetMcConf()        { return GetBlob(COMM_GET_MCCONF); }
        public byte[] GetMcConfDefault() { return GetBlob(COMM_GET_MCCONF_DEFAULT); }
        public byte[] GetAppConf()       { return GetBlob(COMM_GET_APPCONF); }
        public void   SetMcConf(byte[] blob){ SetBlob(COMM_SET_MCCONF, blob); }
        public void   SetAppConf(byte[] blob){ SetBlob(COMM_SET_APPCONF, blob); }

        /// <summary>
        /// The cast to short sign-extends the value, so bytes FF F6 give -10 rather than 65526.
        /// </summary>
        private static int   I16(byte[] b, int i) { return (short)((b[i] << 8) | b[i + 1]); }
        private static int   I32(byte[] b, int i) { return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]; }

        public void Dispose()
        {
            // El puerto se cierra en un hilo en segundo plano para no
            // bloquear al llamante.
            SerialPort p = port;
            // Clearing the field first makes IsOpen false at once and makes a second Dispose
            // return early.
            port = null;
            if (p == null) return;
            new System.Threading.Thread(delegate () {
                try { p.Close(); p.Dispose(); } catch (Exception) { }
            }) { IsBackground = true }.Start();
        }
    }
}
