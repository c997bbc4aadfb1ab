using System;
using System.IO.Ports;
using System.Management;

namespace NorroBex {
  /// <summary>Error de comunicación con el ESC (timeout, trama rota o error del firmware).</summary>
  public class EscException : Exception {
    public EscException(string msg) : base(msg) { }
  }
  public class FwInfo {
    public int Major, Minor;
    public string HwName;
    public byte[] Uuid;
    /// <summary>
    /// Bytes { 0x0A, 0xFF } give "0AFF".
    /// </summary>
    public string UuidHex { get { return BitConverter.ToString(Uuid).Replace("-", ""); } }
    /// <summary>
    /// Minor is padded to two digits: 5 and 3 give "5.03".
    /// </summary>
    public string Version { get { return Major + "." + Minor.ToString("00"); } }
  }

  /// <summary>Temperaturas, rpm y tensión leídas del ESC.</summary>
  public class Values {
    public double TempFet, TempMotor, Rpm, Voltage;
  }

  /// <summary>
  /// mcconf 502: longitud, firma y offset del byte de sentido de giro.
  /// </summary>
  public static class McConf502 {
    /// <summary>
    /// Equals Layout502.SizeOf(Layout502.Motor), which is 4 + 453.
    /// </summary>
    public const int Length = 457;
    public const uint Signature = Layout502.MotorSignature;
    /// <summary>
    /// Equals OffsetOf(Motor, "m_invert_direction"). Update it together with Length whenever the
    /// Motor table changes.
    /// </summary>
    public const int OffsetInvertDirection = 407;

    public static string Validate(byte[] blob) {
      string err = Layout502.Validate(blob, Layout502.Motor, Signature);
      if (err != null) return err;
      // This index is in range only because the length check above passed first.
      byte b = blob[OffsetInvertDirection];
      if (b != 0 && b != 1) return "valor de giro no valido (" + b + ")";
      return null;
    }
  }
}
