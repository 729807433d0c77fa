using System;
using System.IO.Ports;
using Microsoft.Win32;
using System.Collections;

namespace USBPort
{
  /// <summary>
  /// Исключение при работе с устройством через USB порт
  /// </summary>
  public class USBException : Exception
  {
    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="mes">Сообщение об ошибке</param>
    public USBException(string mes) : base(mes) { }
  }


// USB port device detection

  public class PortDetect {
    static string[] AllPorts = null;
    static string[] OurPorts = null;
    static private Hashtable m_PortNames;

    static void detectPorts() {
      System.Collections.ArrayList allNames = new System.Collections.ArrayList();
      System.Collections.ArrayList ourNames = new System.Collections.ArrayList();

      m_PortNames = new Hashtable();
      RegistryKey keySerialComm = GetSubKey(Registry.LocalMachine, "HARDWARE/DEVICEMAP/SERIALCOMM");
      RegistryKey keyServices = GetSubKey(Registry.LocalMachine, "SYSTEM/CurrentControlSet/Services");

      if (keySerialComm != null && keySerialComm.ValueCount > 0) {
        String[] valueNames = keySerialComm.GetValueNames();
        foreach (String valueName in valueNames) {
          String s = (string)keySerialComm.GetValue(valueName);
          allNames.Add(s);
          // The driver is matched on the value name (the device path), while the value data is the
          // port name such as "COM3" that gets stored.
          if (valueName.Contains("slabser") || valueName.Contains("Silabser")) ourNames.Add(s);
          if (keyServices != null) {
            // Value names here are device paths, e.g. "\Device\Silabser0": trailing digits are
            // trimmed and the last path segment kept, giving "Silabser", the service whose key
            // holds the driver's DisplayName.
            string fn = valueName.TrimEnd("0123456789".ToCharArray());
            fn = fn.Substring(fn.LastIndexOf('\\') + 1);
            RegistryKey kn = GetSubKey(keyServices, fn);
            string desc = kn != null ? (string)kn.GetValue("DisplayName") : null;
            if (kn != null) kn.Close();
            // A port with no DisplayName gets "", so GetDescript cannot tell it apart from an
            // unknown port.
            m_PortNames[s] = desc ?? "";
          }
        }

        AllPorts = new string[allNames.Count];
        OurPorts = new string[ourNames.Count];
        int i = 0;
        foreach (string s in allNames) {
          AllPorts[i++] = s;
        }
        i = 0;
        foreach (string s in ourNames) {
          OurPorts[i++] = s;
        }
      }
      if (keySerialComm != null) keySerialComm.Close();
      if (keyServices != null) keyServices.Close();
    }


    public static string GetDescript(string nm) {
      if (AllPorts == null) detectPorts();
      if (!m_PortNames.ContainsKey(nm))
        return "";

      return (string)m_PortNames[nm];
    }


    /// <summary>
    /// Нахождение подключа
    /// </summary>
    /// <param name="bk">Корневой раздел</param>
    /// <param name="st">Имя подключа</param>
    /// <returns></returns>
    public static RegistryKey GetSubKey(RegistryKey bk, string st) {
      // Both separators are accepted, so registry paths can be written with '/'.
      char[] chs = new char[] { '/', '\\' };
      string[] ms = st.Split(chs);
      RegistryKey key = bk;
      foreach (string m in ms) {
        RegistryKey sub = key.OpenSubKey(m);
        // Intermediate keys are closed; the caller closes the key returned.
        if (key != bk) key.Close();
        key = sub;
        if (key == null) return null;
      }
      return key;
    }



    /// <summary>
    /// Список портов
    /// </summary>
    /// <returns></returns>
    public static string[] GetPorts() {
      // A null AllPorts means detection has not produced a list, so the registry scan runs again
      // on each call until it does.
      if (AllPorts == null) detectPorts();
      return OurPorts;
    }

    /// <summary>
    /// Список портов
    /// </summary>
    /// <returns></returns>
    public static string[] GetAllPorts() {
      if (AllPorts == null) detectPorts();
      return AllPorts;
    }

    /// <summary>
    /// Первый нашего типа найденный порт
    /// </summary>
    /// <returns></returns>
    public static string GetFirstPort() {
      string[] opts = GetPorts();

      // No serial port is registered.
      if (opts == null)
        return null;
      if (opts.Length > 0)
        return opts[0];

      // With no bridge port, the last port in registry value order is taken.
      opts = GetAllPorts();
      return opts[opts.Length-1];    // We guess any USB port to be usable but would like to use specific port
    }
  }

  /// <summary>
  /// Элемент сообщения данных от устрйоства 
  /// </summary>
  public struct HistoryElement {
    /// <summary>
    /// Тип сообщения
    /// </summary>
    public char Tip;

    /// <summary>
    /// Широкое сообщение с временем
    /// </summary>
    public DateTime DataTime;
    /// <summary>
    /// Значение для сообщения типа H
    /// </summary>
    public Int64 ValueG;
    /// <summary>
    /// Значение счетчика для сообщения типа H
    /// </summary>
    public Int64 ValueN;
  }

}
