using System;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace USBPort
{
    /// <summary>
    /// Driver for consoles on serial ports. It keeps two maps: device number to console name, and
    /// console name to port. Each port is opened for one exchange and closed again.
    /// </summary>
    public class CUSBPort
    {
        /// <summary>
        /// Guards the constructor and the search threads' counter. The static instance and port
        /// list the constructor sets are shared by every object of this class.
        /// </summary>
        private static readonly object lock_obj = new object();
        private static CUSBPort instance = null;
        /// <summary>
        /// The sequence counter wraps to 0 once it reaches this value. The "$" field therefore
        /// stays within four hex digits (0000..FFEF).
        /// </summary>
        private const int MaxVal = 65520;
        /// <summary>
        /// Per-object counter written as the "$NNNN" field of every request. Each sender
        /// post-increments it and then checks for the wrap.
        /// </summary>
        private int NumPos;
        private Dictionary<string, string> _dev2Pult = new Dictionary<string, string>();
        private Dictionary<string, SerialPort> _pult2Port = new Dictionary<string, SerialPort>();
        /// <summary>
        /// Static, so constructing a second CUSBPort replaces the port list of every existing
        /// instance.
        /// </summary>
        private static List<SerialPort> ports;
        public string PortName { get; set; }
        public int BaundRate { get; set; }
        private CUSBPort() { }
        /// <summary>
        /// An empty or null sports means all detected ports are probed. Otherwise it is a
        /// ';'-separated list of port names. Each port is probed for its console name before the
        /// constructor returns.
        /// </summary>
        public CUSBPort( string sports, int BoundRate)
        {
            lock (lock_obj)
            {
                // findDevice is static and reaches the object through this field. Device searches
                // always talk through the most recently constructed instance.
                instance = this;
                ports = new List<SerialPort>();
                List<string> ports_names = new List<string>();
                if (string.IsNullOrEmpty(sports))
                    ports_names.AddRange(PortDetect.GetPorts() ?? new string[0]);
                else
                    ports_names.AddRange(sports.Split(';'));
                foreach (string port in ports_names)
                {
                    SerialPort p = new SerialPort(port, BoundRate)
                    {
                        BaudRate = BoundRate,
                        PortName = port,
                        NewLine = "\r\n",
                        ReadTimeout = 1000,
                        WriteTimeout = 1000,
                    };
                    ports.Add(p);
                }
                // Fills _pult2Port. Ports that do not answer are left out of the map.
                GetPultNames();
            }
        }
        /// <summary>
        /// Перечисление всех пультов
        /// </summary>
        /// <returns></returns>
        public string[] GetPults()
        {
            string[] res = new string[_pult2Port.Count];
            int i = 0;
            foreach (var item in _pult2Port)
            {
                res[i++] = item.Key;
            }
            return res;
        }
        /// <summary>
        /// создание сущности для работы с пультом
        /// </summary>
        /// <param name="sports">Указывается в файле настроек</param>
        /// <param name="BoundRate">19200</param>
        /// <returns></returns>
        public static CUSBPort GetInstance(string sports, int BoundRate)
        {
            return new CUSBPort( sports, BoundRate);
        }
        /// <summary>
        /// Уничтожение сущности для работы с пультом
        /// </summary>
        ~CUSBPort()
        {
            // Only this object's consoles' ports: the static list may be a newer instance's.
            foreach (SerialPort p in _pult2Port.Values)
            {
                if (p.IsOpen)
                    p.Close();
            }
        }
        /// <summary>
        /// Лучшим порт для отправки запроса устройству по имени пульта определенному в методе GetPultNames
        /// </summary>
        /// <param name="pultName">PM_Pult#0001</param>
        /// <returns>0034</returns>
        private SerialPort GetPortByPult( string pultName)
        {
            if (_pult2Port.ContainsKey(pultName))
                return _pult2Port[pultName];
            return null;
        }
        /// <summary>
        /// лучший порт по номеру прибора
        /// </summary>
        /// <param name="devNum"></param>
        /// <returns></returns>
        private SerialPort GetPortByDev(string devNum)
        {
            // An empty device map triggers a fresh console scan, but the scan fills only the
            // console map. A device is found only if SetPultByPager or FindDevice has added it.
            if (0 == _dev2Pult.Count)
                GetPultNames();

            if (_dev2Pult.ContainsKey(devNum))
            {
                string name = _dev2Pult[devNum];
                // Returns null when the console is not in the map. SendData then returns an empty
                // string without touching any port.
                return GetPortByPult(name);
            }

            return null;
        }

        public string GetPultByDev(string devName)
        {
            if (_dev2Pult.ContainsKey(devName))
            {
                return _dev2Pult[devName];
            }
            return null;
        }
        /// <summary>
        /// Установка словаря прибор/пульт
        /// </summary>
        /// <param name="pagers"></param>
        public void SetPultByPager(Dictionary<string, string> pagers)
        {
            // Stores the caller's dictionary itself, so later FindDevice results are written into
            // it.
            _dev2Pult = pagers;
        }

        /// <summary>
        /// Carries one console/port pair to a search thread and gets back the console name. The
        /// name is empty when the console did not answer.
        /// </summary>
        internal class _FindDeviceParam
        {
            public KeyValuePair<string, SerialPort> port { get; set; }
            public string devNum { get; set; }
            public string pultName { get; set; }
        }
        /// <summary>
        /// Лучший пульт для отправки команд устройству по его номеру
        /// </summary>
        /// <param name="DevNum">0034</param>
        /// <returns>PM_Pult#0001</returns>
        public bool FindDevice(string devNum )
        {
            string pultName = "";
            Dictionary<Thread, _FindDeviceParam> threads = new Dictionary<Thread, _FindDeviceParam>();
            // 1 запускаем поток для поиска
            foreach (var item in _pult2Port)
            {
                _FindDeviceParam ps = new _FindDeviceParam()
                {
                    port = item,
                    devNum = devNum
                };

                Thread th = new Thread(findDevice);
                th.Start(ps);
                threads.Add(th, ps);

            }

            // 2 ждем окончания поиска, не более 3 сек.
            DateTime startTime = DateTime.Now;
            try
            {
                // Polls every 10 ms for up to 3 s. Waiting ends when a thread has found the device
                // or every thread has finished.
                while (DateTime.Now - startTime < TimeSpan.FromMilliseconds(3000))
                {
                    bool bFind = true;
                    foreach (var thread in threads)
                    {
                        if (thread.Key.IsAlive)
                            bFind = false;
                        else if (thread.Value.pultName != "")
                        {
                            pultName = thread.Value.pultName;
                            bFind = true;
                            break;
                        }
                    }
                    if (bFind)
                        break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                // Threads still running after the wait are aborted so they do not outlive the
                // call.
                foreach (var thread in threads)
                {
                    if (thread.Key.IsAlive)
                        thread.Key.Abort();
                }
            }

            if (pultName.Length > 0)
            {
                // Any console previously recorded for the device is replaced.
                if (_dev2Pult.ContainsKey(devNum))
                    _dev2Pult.Remove(devNum);
                _dev2Pult[devNum] = pultName;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Этот поток определяет какой из пультов общается с устройством
        /// </summary>
        /// <param name="param"></param>
        private static void findDevice(object param)
        {
            CUSBPort instance = CUSBPort.instance;
            if (!(param is _FindDeviceParam))
                return;
            _FindDeviceParam ps = (_FindDeviceParam)param;

            try
            {
                // The shared counter is incremented here from several threads, under lock_obj.
                string mesg;
                lock (lock_obj)
                {
                    mesg = String.Format("{0} ${1,4:X4} get_sigma_g CRC=", ps.devNum.ToUpper(), instance.NumPos++);
                    if (instance.NumPos == MaxVal)
                        instance.NumPos = 0;
                }
                mesg = instance.SendData(mesg, ps.port.Value);
                // Any non-empty reply counts as presence. SendData throws on replies containing
                // ERROR, and the catch below turns that into "not found".
                if (mesg.Length != 0)
                {
                    ps.pultName = ps.port.Key;
                    return;
                }
            }
            catch
            {
            }
            ps.pultName = "";
        }
        /// <summary>
        /// Получить контрольную сумму полинома - ЦРЦ-образца
        /// </summary>
        /// <param name="Data">Исходные данные</param>
        /// <param name="Len">Количество исходных данных</param>
        /// <returns>Контрольная сумма - 16 бит</returns>
        private static ushort GetCRCBt(char[] Data, int Len)
        {
             ushort CRC = 0xFFFF;
            int i = 0;
            ushort poly = 0x8408;
            while (i < Len)
            {
                CRC ^= Data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((CRC & 1) == 0)
                    {
                        CRC >>= 1;
                    }
                    else
                    {
                        CRC >>= 1;
                        CRC ^= poly;
                    }
                }
                i++;
            }
            return (ushort)~CRC;
        }
        /// <summary>
        /// Выполнение запроса USBPort-потока(сокет) с проверкой на ошибку ответа
        /// и при необходимости переоткрытие порта
        /// </summary>
        /// <param name="Buf">Строка, отсылаемая в порт</param>
        /// <param name="p">пульт с которым будет установлено соединение</param>
        /// <returns>Строка, принятая с порта</returns>
        public string SendData(string Buf, SerialPort p)
        {
            //Получить контрольную сумму полинома - ЦРЦ-образца
            string sbBuf = string.Format("{0}{1,4:X4}", Buf, GetCRCBt(Buf.ToCharArray(), Buf.Length));
            // A missing port is reported as an empty reply rather than an exception. Every caller
            // treats length 0 as a failure.
            if (null == p)
                return "";
            // Serialises exchanges on one port. Requests from parallel searches and callers must
            // not interleave on the wire.
            lock (p)
            {
                try
                {
                    if (!p.IsOpen)
                        p.Open();
                    p.WriteLine(sbBuf);
                    sbBuf = "";
                    //ожидается Response - type xOk
                    int TimeOut = 2000;
                    DateTime StartTime = DateTime.Now;
                    DateTime StopTime = DateTime.Now;
                    TimeSpan current = StopTime - StartTime;
                    // Polls every 100 ms for up to 2 s and keeps everything read. It stops at the
                    // first "\n", so only one reply line is expected. On timeout it returns
                    // whatever arrived, possibly an empty string.
                    while (current.TotalMilliseconds < TimeOut)
                    {
                        Thread.Sleep(100);
                        int num = p.BytesToRead;
                        if (num > 0)
                        {
                            char[] rd = new char[num];
                            p.Read(rd, 0, num);
                            for (int i = 0; i < rd.Length; i++)
                                sbBuf += rd[i];
                            if (sbBuf.IndexOf("\n") != -1)
                                break;
                        }
                        StopTime = DateTime.Now;
                        current = StopTime - StartTime;
                    }
                    // Any reply containing "error" in any case is raised as a USBException with
                    // the reply text.
                    if ((sbBuf.ToUpper()).IndexOf("ERROR") >= 0)
                    {
                        p.Close();
                        throw new USBException("Monitor return error:" + sbBuf);
                    }
                }
                catch (USBException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Timeouts and port errors reach the caller only as USBException carrying the
                    // original message.
                    throw new USBException(ex.Message);
                }
                finally
                {
                    // The port is always closed after the exchange, so every call reopens it.
                    if (p.IsOpen)
                        p.Close();
                }
            }

            return sbBuf;
        }
        /// <summary>
        /// Выполнение команды SetMode
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        /// <param name="iType">Тип устанавливаемого режима:
        ///                             0 - циклическое выполнение измерение – основное состояние
        ///                             1 - циклическое выполнение измерение – останов измерений
        ///                             2 - четырехкратное измерение – остановы между циклами измерений - 7c с
        ///                             3 - одиночное измерение – остановы между циклами измерений –как в основном режиме
        /// </param>
        /// <returns>True - функция выполнена успешно</returns>
        public bool SetMode(string DevNum, int itype)
        {
            string[] regims = { "search_gn",
                                "spectr_stop", // измерение спектра 
                               "spectr_continue",// возобновление измерения спектра 
                               "spectr_acc"};// запрос готовности спектра 
            //Строка для отправки
            string sbBuf = String.Format("{0} ${1,4:X4} SET_MODE={2} CRC=", DevNum.ToUpper(), NumPos++, regims[itype]);
            if (NumPos == MaxVal)
                NumPos = 0;
            //Передача строки в потоке и последующим принятием ответа и его разбором
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            sbBuf = sbBuf.Trim().ToLower();
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Mode set Error Length = 0");//Ошибка выполнения SetMode.Ответ составлен неверно
            // The device number is checked by position. DevNum must be 17 characters, and a reply
            // shorter than 17 characters makes Substring throw ArgumentOutOfRangeException.
            if (sbBuf.Substring(0, 17) != DevNum.ToLower())
                throw new USBException("Mode set Error Monitor number is wrong");// Ошибка выполнения SetMode. Номер прибора не совпадает с отосланным

            return true;
        }
        /// <summary>
        /// Выполнение команды CalibratePager. Побудить терминал выполнить калибровку
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        public void CalibratePager(string DevNum)
        {
            string sbBuf = String.Format("{0} ${1,4:X4} calibr CRC=", DevNum.ToUpper(), NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            sbBuf = sbBuf.Trim().ToLower();
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Mode set Error Length = 0");//Ошибка выполнения SetMode.Ответ составлен неверно
            if (sbBuf.Substring(0, 17) != DevNum.ToLower())
                throw new USBException("Mode set Error Monitor number is wrong");// Ошибка выполнения SetMode. Номер прибора не совпадает с отосланным
            // The reply must echo the command name, not just the device number.
            if (sbBuf.IndexOf("calibr") < 0)
                throw new USBException("Mode set Error Monitor number is wrong");// Ошибка выполнения SetMode. ответ не содержит команды на которую отправлялся запрос

        }
        /// <summary>
        /// Выполнение команды DeleteHistory - удалить историю
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        /// <returns>True - функция выполнена успешно</returns>
        public bool DeleteHistory(string DevNum)
        {
            //Номер блока детектирования в формате -0045, после знака - - пробел
            //##  монитор Hex-id (с AD57 по AD52) - пробел $  тип сообщения id повтора - hex(монитор  теку щий счетчик) = сообщения пробел 
            //команда: delete_history пробел CRC=(CRC1 из столбца CRC в запросе CRC1;CRC2;CRC3)  - в случае, если другого запроса на команду delete_hystory нет
            //AD52$FFFE delete_history CRC=FF25 - запрос
            //FF AD52$FFFE DELETE_HISTORY_OK CRC=FFD1 – ответ
            //монитор  тек ущий счетчик сообщения 2 байта hex  hex(ьекущий счетчик- 1)
            string sbBuf = String.Format("{0} ${1,4:X4} delete_history CRC=", DevNum.ToUpper(), NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Delete History Error Length = 0");
            // Same 17-character prefix rule as SetMode, compared without regard to case.
            if (sbBuf.Substring(0, 17).ToLower() != DevNum.ToLower())
                throw new USBException("Delete History  Error Monitor number is wrong");
            return true;
        }
        /// <summary>
        /// Выполнение команды SetDevTime - установить время
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        /// <param name="dt">время</param>
        public bool SetDevTime(string DevNum, DateTime dt)
        {
            //AD5F$FFFE set_enter_time Time=001E10 CRC=FF43  - запрос
            //FF AD57$0042 set_enter_time_M AD5F$FFFE ENTER_TIME_OK CRC=FFE9  - ответ
            //монитор  тек ущий счетчик сообщения 2 байта hex  hex(счетчик сообщений- 1)
            string sbBuf;
            long tim;
            // The device clock counts whole minutes from a fixed file-time point. ToFileTime gives
            // 100 ns ticks in UTC. Subtracting the offset and dividing by 600000000 (ticks per
            // minute) yields minutes. Example: one hour past the offset gives 60, sent as
            // "00003C".
            tim = dt.ToFileTime();   //(hex)1D9044 9FF
            tim -= 125596224000000000L;   //(hex)    010529 AF00
            tim /= 600000000L;   //(hex)      10531 
            // Sent as six hex digits. Values above FFFFFF widen the field, because X6 only pads.
            sbBuf = String.Format("{0} ${1,4:X4} set_enter_time Time={2,6:X6} CRC=", DevNum.ToUpper(), NumPos++, tim);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.Substring(0, 17).ToLower() != DevNum.ToLower())
                throw new USBException("SetDevTime Error Monitor number is wrong");
            // Using "<= 0" means the token must appear after the start of the reply, not at index
            // 0.
            if (sbBuf.IndexOf("ENTER_TIME") <= 0)
                throw new USBException("Error: Incorrect answer");
            return true;
        }
        /// <summary>
        /// Получение времени из устройства
        /// </summary>
        /// <param name="DevNum">Номер прибора</param>
        /// <param name="dt">Время в формате DateTime</param>
        /// <returns></returns>
        public bool GetDevTime(string DevNum, out DateTime dt)
        {
            bool success = false;
            //AD5F$FFFE read_enter_time CRC=FF21 - запрос
            //FF AD5F$FFFE read_enter_time AD52$0002 Time=1E927B CRC=FF51 - ответ

            string sbBuf = String.Format("{0} ${1,4:X4} read_enter_time CRC=", DevNum.ToUpper() , NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            // Overwritten only on success. If parsing overflows, dt keeps the current local time
            // and false is returned.
            dt = DateTime.Now;
            // The reply is fixed-position: 17-character device number, two separator characters,
            // four-character sequence, one character, then MODE=... and six hex digits after
            // "Time=".
            Regex r = new Regex(@"(?<NUMBER>.{17})..(?<NUMPOS>.{4}).MODE=(?<REGIM>.*)\sTime=(?<TIME>.{6})");
            Match m = r.Match(sbBuf);
            if (!m.Success)
                throw new USBException("Error: Incorrect answer");
            if (m.Groups["NUMBER"].Value.ToLower() != DevNum.ToLower())
                throw new USBException("GetDevTime Error Monitor number is wrong");
            if (m.Groups["REGIM"].Value.ToLower() != "read_enter_time")
                throw new USBException("Error: Incorrect answer");
            try
            {
                //00-41-A4
                uint tim = uint.Parse(m.Groups["TIME"].Value, NumberStyles.AllowHexSpecifier);
                // Inverse of SetDevTime: minutes × 600000000 ticks added to the same offset.
                // FromFileTime returns local time. Example: "00003C" is 60 minutes, or one hour
                // after the offset.
                long tims = 125596224000000000L + ((long)tim * 10000000L * 60L);
                dt = DateTime.FromFileTime(tims);
                success = true;
            }
            catch (OverflowException) { }
            return success;
        }



        /// <summary>
        /// Выполнение команды SetIntervalHist - сохранить интервал измерений
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        /// <param name="iInt">интервал измерений</param>
        /// <returns></returns>
        public bool SetIntervalHist(string DevNum, int iInt)
        {
            //AD57$FFFE set_hist_time_F Time=000A CRC=FF86 – запрос
            //FF AD57$0042 set_hist_time_F AD57$0002 SET_HIST_TIME_F CRC=FF39- ответ
            //монитор  тек ущий счетчик сообщения 2 байта hex  hex(ьекущий счетчик- 1)
            string sbBuf = String.Format("{0} ${1,4:X4} set_hist_time_F Time={2,4:X4} CRC=", DevNum.ToUpper(), NumPos++, iInt);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.Substring(0, 17).ToLower() != DevNum.ToLower())
                throw new USBException("SetIntervalHist Error Monitor number is wrong");
            if (sbBuf.IndexOf("SET_HIST_TIME_F") <= 0)
                throw new USBException("Error: Incorrect answer");

            //AD5F$FFFE set_hist_time Time=000F CRC=FF8F - запрос
            //FF AD57$0002 set_hist_time_M AD5F$FFFE SET_HIST_TIME_OK CRC=FFE5- ответ
            //монитор  тек ущий счетчик сообщения 2 байта hex  hex(ьекущий счетчик- 1)
             sbBuf = String.Format("{0} ${1,4:X4} set_hist_time Time={2,4:X4} CRC=", DevNum.ToUpper(), NumPos++, iInt);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.Substring(0, 17).ToLower() != DevNum.ToLower())
                throw new USBException("SetIntervalHist 2 Error Monitor number is wrong");
            // "SET_HIST_TIME" is also a prefix of "SET_HIST_TIME_F", so this check accepts either
            // acknowledgement.
            if (sbBuf.IndexOf("SET_HIST_TIME") <= 0)
                throw new USBException("Error: Incorrect answer");
            return true;
        }
        /// <summary>
        /// Выполнение команды GetIntervalHist - получить интервал измерений
        /// </summary>
        /// <param name="DevNum">Номер прибора</param>
        /// <param name="iInt">Интервал измерений</param>
        /// <returns></returns>
        public bool GetIntervalHist(string DevNum, out uint iInt)
        {
            bool success = false;
            iInt = 0;
            //AD5F$FFFE read_hist_time CRC=FF23  - запрос
            //FF AD5F$FFFE read_hist_time AD57$0002 Time=000A CRC=FFB0- ответ
            string sbBuf = String.Format("{0} ${1,4:X4} read_hist_time CRC=", DevNum.ToUpper(), NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            // Time here is four hex digits and must be followed by whitespace.
            Regex r = new Regex(@"(?<NUMBER>.{17})..(?<NUMPOS>.{4}).MODE=(?<REGIM>.*)\sTime=(?<TIME>.{4})\s.*");
            Match m = r.Match(sbBuf);
            if (!m.Success)
                throw new USBException("Error: Incorrect answer");
            if (m.Groups["NUMBER"].Value.ToLower() != DevNum.ToLower())
                throw new USBException("Error: Incorrect answer");
            if (m.Groups["REGIM"].Value.ToLower() != "read_hist_time")
                throw new USBException("Error: Incorrect answer");
            try
            {
                iInt = uint.Parse(m.Groups["TIME"].Value, NumberStyles.AllowHexSpecifier);
                success = true;
            }
            catch (OverflowException) { }
            return success;
        }
        /// <summary>
        /// Выполнение команды SetSigma - сохранить коэффициент вычитания шумов
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        /// <param name="wInt">коэффициент вычитания шумов</param>
        /// <returns></returns>
        public bool SetSigma(string DevNum, float wInt)
        {
            //AD5F$FFFE put_sigma_g Nsig=4.98 CRC=FFE3  - запрос 
            //FF AD57$0042 PUT_SIGMA_G AD57$0002 PUT_SIGMA_G Nsig=4.98  CRC=FF79 - ответ
            //монитор  тек ущий счетчик сообщения 2 байта hex  hex(ьекущий счетчик- 1)
            string sbBuf = String.Format(CultureInfo.InvariantCulture, "{0} ${1,4:X4} put_sigma_g Nsig={2,2:f2} CRC=", DevNum.ToUpper(), NumPos++, wInt);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.Substring(0, 17).ToLower() != DevNum.ToLower())
                throw new USBException("SetSigma Error Monitor number is wrong");
            if (sbBuf.IndexOf("PUT_SIGMA_G") <= 0)
                throw new USBException("Error: Incorrect answer");
            return true;
        }
        /// <summary>
        /// Выполнение команды GetSigma - получить коэффициент вычитания шумов
        /// </summary>
        /// <param name="DevNum">Номер прибора</param>
        /// <param name="wInt">коэффициент вычитания шумов</param>
        /// <returns></returns>
        public bool GetSigma(string DevNum, out double wInt)
        {
            wInt = 0;
            bool success = false;

            string sbBuf = String.Format("{0} ${1,4:X4} get_sigma_g CRC=", DevNum.ToUpper(), NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            // NSIG takes the whole value after "Nsig=", e.g. 4.98.
            Regex r = new Regex(@"(?<NUMBER>.{17})..(?<NUMPOS>.{4}).MODE=(?<REGIM>.*)\sNsig=(?<NSIG>[\d.]+)");
            Match m = r.Match(sbBuf);
            if (!m.Success)
                throw new USBException("Error: Incorrect answer");
            if (m.Groups["NUMBER"].Value.ToLower() != DevNum.ToLower())
                throw new USBException("Error: Incorrect answer");
            if (m.Groups["REGIM"].Value.ToLower() != "get_sigma_g")
                throw new USBException("Error: Incorrect answer");
            try
            {
                // Parsing uses "." as the separator, independent of the machine culture.
                var culture = new System.Globalization.CultureInfo("en-US", false);
                culture.NumberFormat.NumberDecimalSeparator = ".";
                wInt = double.Parse(m.Groups["NSIG"].Value, culture.NumberFormat);
                success = true;
            }
            catch (OverflowException) { }
            return success;
        }
        /// <summary>
        /// Конвертация вещественного числа в массив байт
        /// </summary>
        /// <param name="Value">Исходное число</param>
        /// <param name="ArB">Массив байт</param>
        /// <returns></returns>
        private int FlToArB(double Value, byte[] ArB)
        {
            byte i, j, k, m, n, h, LTemp;
            byte[] ArB1 = new byte[4];
            double s;
            double f1 = Value;
            k = 0;
            do
            {
                ArB[k] = 0;
                ArB1[k] = 0;
            } while (++k < 4);
            if (f1 == 0)
                return 1;
            if (f1 < 0)
            {
                f1 *= -1;
                m = 128;  //10000000B and 11110000B
            }
            else
                m = 0;    //10000000B and 11110000B
            if (f1 > 1)
                h = 0;
            else
                h = 1;
            n = 128; s = 1; LTemp = 0; i = 2; j = 1;
            while (f1 >= 2) { f1 = f1 / 2; LTemp++; }
            while (f1 < 1) { f1 = f1 * 2; LTemp++; }
            f1 = f1 - 1;
            k = 1;
            do
            {
                if (f1 > s) { ArB1[i - 1] = (byte)(ArB1[i - 1] + n); f1 = f1 - s; };
                if (f1 == s)
                { ArB1[i - 1] = (byte)(ArB1[i - 1] + n); break; }
                n = (byte)(n / 2); s = (byte)(s / 2); j++;
                if (j == 9) { j = 1; i++; n = 128; };
            } while (++k <= 24);
            if (h == 1) ArB1[0] = (byte)(128 - LTemp);
            else ArB1[0] = (byte)(128 | LTemp);
            ArB1[1] = (byte)(ArB1[1] | m);
            ArB[0] = ArB1[0]; ArB[1] = ArB1[1]; ArB[2] = ArB1[2]; ArB[3] = ArB1[3];
            return 1;
        }
        /// <summary>
        /// Конвертация массива байт в вещественное число
        /// </summary>
        /// <param name="ArB">Массив байт</param>
        /// <returns></returns>
        private static double ArBToFl(byte[] ArB)
        {
            uint i, c, m, LTemp;
            double s;
            byte[] ArB1 = new byte[4];
            ArB1[0] = ArB[1];
            ArB1[1] = ArB[0];
            ArB1[2] = ArB[3];
            ArB1[3] = ArB[2];
            LTemp = 0;
            i = 0;
            do
            {
                LTemp += ArB1[i];
            } while (++i < 4);
            // All four bytes zero means exactly 0.
            if (LTemp == 0)
                return 0;
            if (ArB1[0] > 128)
            {
                c = 1;
                LTemp = (uint)(ArB1[0] - 128);
            }
            else
            {
                c = 0;
                LTemp = 128u - ArB1[0];
            }
            if (ArB1[1] >= 128)
            {
                m = 0;
                ArB1[1] -= 128;
            }
            else
                m = 1;
            s = (ArB1[1] + (double)ArB1[2] / 256 + (double)ArB1[3] / 65536) / 128 + 1;
            // An exponent byte of 128, or of 0, means no scaling.
            if ((ArB1[0] == 128) || (ArB1[0] == 0))
            {
                if (m == 0)
                    s *= -1;
                return s;
            }
            else
            {
                if (c == 0)
                {
                    i = 1;
                    do { s /= 2; } while (++i <= LTemp);
                }
                else
                {
                    i = 1;
                    do { s *= 2; } while (++i <= LTemp);
                }
            }
            if (m == 0)
                s *= -1;
            return s;
        }        
        
        /// <summary>
        /// Выполнение команды GetHistory
        /// </summary>
        /// <param name="DevNum">Номер блока детектирования в формате -0045</param>
        /// <param name="ArrHist">массив полученного хистори</param>
        /// <returns>True - функция выполнена успешно</returns>
        public bool GetHistory(string DevNum, Queue<byte> ArrHist)
        {

            if (!SetMode(DevNum, 0))
                throw new USBException("Error: GetHistory set mode");
            bool flag = false;
            uint iCurNumber = 0;
            while (!flag)
            {                // Если видим слово  BLK(от A AD52 до AD56 flash)
                //хвост ответа и конец хистори - 0000 .0000. :0000 0a 0d
                //AD57$FFFE read_history CRC=FF40 – запрос
                //FF AD57$0042 read_history AD57$0002 BLK=1F4C .8E00 .0000 .0000 .0000 .4400 .0000 .0000 .0000 .0000 . 0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .0000 .: CRC=FFF7 
                //монитор  D- тек ущий счетчик
                // Если видим слово  BLK(от A AD52 до AD56 flash)
                //FF AD56$0042 read_history_CRC_ERROR AD5F$00002 BLK=1F41- 0416 CRC=FFF7 ответ с ошибкой контрольной суммы
                //хвост ответа и конец хистори - 0000 .0000. :0000 0a 0d
                string sbBuf = String.Format("{0} ${1,4:X4} read_history CRC=", DevNum.ToUpper(), NumPos++);
                if (NumPos == MaxVal)
                    NumPos = 0;
                sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
                //Проверка корректности определения ответа
                if (sbBuf.Length == 0)
                    throw new USBException("Error Length = 0");
                if (sbBuf.Substring(0, 17).ToLower() != DevNum.ToLower())
                    throw new USBException("GetHistory Error Monitor number is wrong");
                // The upper-case token must appear after position 0. The reply is otherwise not
                // case-normalised here.
                if (sbBuf.IndexOf("MODE=READ_HISTORY") <= 0)
                    throw new USBException("Error: Incorrect answer");
                // Выбрассываем лишние символы
                int iStart, iFinish;
                // Keeps only the text between "BLK=" and "CRC=". A reply lacking either token
                // makes Substring throw.
                iStart = sbBuf.IndexOf("BLK=") + 4;
                iFinish = sbBuf.IndexOf("CRC=");
                sbBuf = sbBuf.Substring(iStart, iFinish - iStart);
                // Разбиваем на отдельные числа
                char[] delimiterChars = { ' ', ',', '.', ':', '\t' };
                string[] words;
                words = sbBuf.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                int iWords = words.Length;
                uint i;
                //Проверка номера блока истории
                if (iWords > 0)
                    if (uint.Parse(words[0], NumberStyles.AllowHexSpecifier) != iCurNumber++)
                        break;
                // Декодируем историю
                for (int j = 1; j < iWords; j++)
                {
                    try
                    {
                        // Words that are not hex count as 0.
                        i = uint.Parse(words[j], NumberStyles.AllowHexSpecifier);
                    }
                    catch (Exception)
                    {
                        i = 0;
                    }
                    // End of history: a word at a position that is a multiple of 8 with a zero low
                    // byte. Such a word is not queued.
                    flag = ((j % 8) == 0) && ((i & 0xFF) == 0);
                    if (flag)
                        break;
                    ArrHist.Enqueue((byte)(i & 0xFF));
                    ArrHist.Enqueue((byte)((i & 0xFF00) >> 8));
                }
            }
            return true;
        }
        /// <summary>
        /// Получение количество знаков после запятой
        /// </summary>
        /// <param name="DevNum"></param>
        /// <returns>True - uR, false - uSv </returns>
        public bool GetDecimals(string DevNum)
        {
            string sbBuf = String.Format("{0} ${1,4:X4} info CRC=", DevNum.ToUpper(), NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            bool isRh;
            if (sbBuf.IndexOf("uR/h") >= 0)
                isRh = true;
            else
                if (sbBuf.IndexOf("uSv/h") >= 0)
                isRh = false;
            else
                throw new USBException("Error reading monitor data");
            return isRh;
        }
        /// <summary>
        /// Выполнение команды GetMesure - получить информацию о текущем состоянии устройства
        /// </summary>
        /// <param name="DevNum">Номер прибора - 4-х значное число в Hex-е</param>
        /// <param name="CPS">Отношение текущей скорости счета к минимальной (3..99), если значение=0, то в устройстве не установлен поиск</param>
        /// <param name="DERMRH">Показания дозиметра в uR/h(если значение=0xFFFF и стоит бит регистра ошибки P3.2, то показания дозиметра в uSv/h)</param>
        /// <param name="iPerc">Степень заряженности АКБ 0%-120%, если установлен бит регистра ошибки P3.0, то напряжение не более 4,74V</param>
        /// <returns>Значение регистра ошибки P3</returns>
        public int GetMesure(string DevNum, out int CPS, out long DERMRH, out uint iPerc)
        {
            CPS = 0; DERMRH = 0; iPerc = 0;
            string sbBuf = String.Format("{0} ${1,4:X4} info CRC=", DevNum.ToUpper(), NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByDev(DevNum));
            // An empty reply triggers a get_sigma_g exchange with the same device, and its
            // exceptions reach the caller.
            if (sbBuf == "")
            {
                double wInt = 0;
                if (!GetSigma(DevNum, out wInt))
                    throw new USBException("Error reading monitor data.");
            }
            int iStatus;
            if (sbBuf.IndexOf("ALARM_G") >= 0)
                iStatus = 1;
            else
                if (sbBuf.IndexOf("ALARM_N") >= 0)
                iStatus = 2;
            else
                iStatus = 0;
            // ## ID$NUM_POS MODE=INFO BDG=FFFF CPS~97 DER=uSv/h~80% CRC=8k8ou ответ хорошо читается
            //шаблонов разбиения "строка статусов"
            //"~11", в потоке не пробелы - ":", 
            Regex r = new Regex(@"(?<NUMBER>.{17})..(?<NUMPOS>.{4}).MODE=(?<REGIM>.*)\sBDG=(?<BDG>[\dA-Fa-f]{4})\s*CPS~(?<CPS>\d{2}).{1,2}DER=(?<DER>.*)(?<Razm>(uSv/h|uR/h))~(?<PERC>\d{2})%*");
            Match m = r.Match(sbBuf);
            bool bIsRh;
            if (m.Success)
            {
                if (m.Groups["NUMBER"].Value.ToLower() != DevNum.ToLower())
                    throw new USBException("Error reading monitor data");
                bIsRh = m.Groups["Razm"].Value == "uR/h";
                CPS = int.Parse(m.Groups["CPS"].Value);
                iPerc = uint.Parse(m.Groups["PERC"].Value);
                var culture = new System.Globalization.CultureInfo("en-US", false);
                culture.NumberFormat.NumberDecimalSeparator = ".";
                double d = double.Parse(m.Groups["DER"].Value, culture.NumberFormat);
                // uR/h values are kept as is. uSv/h values are scaled by 100 and truncated, e.g.
                // 0.8 uSv/h gives 80.
                DERMRH = (long)(bIsRh ? d : d * 100);
            }
            else
            // ## ID$NUM_POS MODE=CALIBR N=4568
            // Регэксп для ответа режима CALIBR
            {
                Regex rCalibr = new Regex(@"(?<NUMBER>.{17})\s\$(?<NUMPOS>.{4}).MODE=CALIBR\sN=(?<N>[\dA-Fa-f]{4})");
                Match mCalibr = rCalibr.Match(sbBuf);
                if (!mCalibr.Success)
                    throw new USBException("Error reading monitor data");
                if (mCalibr.Groups["NUMBER"].Value.ToLower() != DevNum.ToLower())
                    throw new USBException("Error reading monitor data");
                CPS = 0;
                iPerc = 0;
                DERMRH = 0;
                iStatus = 255;
            }
            return iStatus;
        }
        /// <summary>
        /// Восстановление историии из массива байт
        /// </summary>
        /// <param name="ArrHist">Массив байт хистори</param>
        /// <param name="list">Полученная историия</param>
        /// <param name="bIsRh"></param>
        public void RestoreHistory(Queue<byte> ArrHist, Queue<HistoryElement> list,bool bIsRh)
        {
            int k;
            byte[] bb = new byte[4];
            bb[2] = bb[3] = 0;
            int n = ArrHist.Count / 8;
            for (k = 0; k < n; k++)
            {
                HistoryElement h = new HistoryElement();
                // Example: bytes 3C 00 00 give 60 minutes after the same offset used by
                // SetDevTime.
                uint n_minute = (uint)(ArrHist.Dequeue() + 256 * (ArrHist.Dequeue()) + 65536 * (ArrHist.Dequeue()));
                h.Tip = (char)ArrHist.Dequeue();
                h.Tip = h.Tip.ToString().ToLower().ToCharArray()[0];    // приведение к нижнему регистру
                // важная проверка, тк запись в dbase не работает иначе
                if ("anfc01".IndexOf(h.Tip) < 0) // not found
                    return;
                long tim = 125596224000000000L + ((long)n_minute * 10000000L * 60L);
                h.DataTime = DateTime.FromFileTime(tim);
                // Stamps later than the local clock are clamped to now.
                if (h.DataTime > DateTime.Now)
                    h.DataTime = DateTime.Now;
                bb[0] = ArrHist.Dequeue();
                bb[1] = ArrHist.Dequeue();
                // Each value is two bytes with the lower two bytes of the float zero, and it is
                // scaled the same way as GetMesure's dose.
                double dd = ArBToFl(bb);
                h.ValueG = (long)(bIsRh ? dd : dd * 100d);
                bb[0] = ArrHist.Dequeue();
                bb[1] = ArrHist.Dequeue();
                dd = ArBToFl(bb);
                h.ValueN = (long)(bIsRh ? dd : dd * 100);
                list.Enqueue(h);
            }
        }
        /// <summary>
        /// Выполнение команды SetOutputPult
        /// </summary>
        /// <param name="PultNum">Имя пульта</param>
        /// <param name="iOutNumber">Номер выхода (1 или 2)</param>
        /// <param name="outtype">Тип выхода  (n и/или g)</param>
        /// <param name="Names">Массив из 10 строк</param>
        /// <returns>True - функция выполнена успешно</returns>
        public bool SetOutputPult(string PultNum, byte iOutNumber, byte outtype, string[] Names)
        {
            //флаг, что команду Set_Output поиск прими и увидит, а все остальные потоки увидят эту команду как
            //неверно составленную и не будут её принимать - что бы была единственная реакция на Set_Output
            // Out name mask:set_output_1 <Type> <Name 1> <Name 2>…  <Name 9>  CRC=963F
            // Out name answer:$AD_ <number of request>Set_output_1 <Type> <Name 1> <Name 2> ... <Name  9>  CRC=DFA2
            string sbBuf = String.Format("{0} ${1,4:X4} set_output_{2,1:d1} {3,1:d1} ", PultNum, NumPos++, iOutNumber, outtype);
            if (NumPos == MaxVal)
                NumPos = 0;
            StringBuilder sb = new StringBuilder(sbBuf);
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i].Length != 0)
                {
                    sb.Append(Names[i]);
                    sb.Append(" ");
                }
            }
            sb.Append("CRC=");
            sbBuf = SendData(sb.ToString(), GetPortByPult(PultNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            // Success is recognised by "Alarm_Out_<n>_OK" with exact case.
            string sOk = String.Format("Alarm_Out_{0,1:d1}_OK", iOutNumber);
            if (sbBuf.IndexOf(sOk) < 0)
                throw new USBException("Error");
            return true;
        }
        /// <summary>
        /// Выполнение команды SetPultNames - Запись имен пульта
        /// </summary>
        /// <param name="PultNum">Имя пульта </param>
        /// <param name="Names">Массив из 10 строк</param>
        /// <returns>True - функция выполнена успешно</returns>
        public bool SetPultNames(string PultNum, string[] Names)
        {
            if (Names.Length == 0)
                throw new USBException("Error: SetPultNames names dim = 0");
            // Out name mask:PM_Pult#FFFF ..$AD61 Set_Name=PM_Pult#FFFF ..$AD61 Pult_Table_Name_Mask=0 Name= …CRC=70A3
            // Out name answer:PM_Pult#FFFF ..$AD61 Set_Name=PM_Pult#FFFF ..$AD61 Pult_Table_Name_OK     ..CRC=1505- ответ
            string sbBuf = String.Format("{0} ${1,4:X4} set_name {2,1:d1} ", PultNum, NumPos++, Names.Length-1);
            if (NumPos == MaxVal)
                NumPos = 0;
            StringBuilder sb = new StringBuilder(sbBuf);
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i].Length != 0)
                {
                    sb.Append(Names[i]);
                    sb.Append(" ");
                }
            }
            sb.Append("CRC=");
            sbBuf = SendData(sb.ToString(), GetPortByPult(PultNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.IndexOf("name_OK") < 0)
                throw new USBException("USB Respond Error");
            return true;
        }

        public SerialPort GetSerialByPortName(string name)
        {
            SerialPort res = null;
            foreach (var p in ports)
            {
                if (p.PortName == name)
                {
                    res = p;
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Renames the console reached through oldPultName. On success the port is re-keyed as
        /// "PM_Pult#" + PultNum. The device map still refers to the old name.
        /// </summary>
        public void SetPultName(string PultNum, string oldPultName)
        {
            // Addressed to the broadcast console name; routing comes from the port chosen below.
            string sbBuf = string.Format("PM_Pult#FFFF ${0,4:X4} Set_Pult_Name={1} CRC=", NumPos++, PultNum);
            if (NumPos == MaxVal)
                NumPos = 0;
            var port = GetPortByPult(oldPultName);
            sbBuf = SendData(sbBuf, port).ToLower();
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.IndexOf("error") >= 0)
                throw new USBException("USB Respond Error");
            _pult2Port.Remove(oldPultName);
            _pult2Port["PM_Pult#" + PultNum] = port;
        }
        /// <summary>
        /// Устанавливает флаг состояния готовности пульта обрабатывать запросы
        /// Если true - то будет включен поиск
        /// </summary>
        /// <param name="bOn">Если true - то будет включен поиск</param>
        public void SetRequest(string PultNum, bool bOn)
        {
            string sbBuf;
            if (!bOn)
                sbBuf = string.Format("PM_Pult#FFFF ${0,4:X4} PULT_REQUEST_OFF CRC=", NumPos++);
            else
                sbBuf = string.Format("PM_Pult#FFFF ${0,4:X4} PULT_REQUEST_ON CRC=", NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByPult(PultNum)).ToLower();
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.IndexOf("error") >= 0)
                throw new USBException("USB Respond Error");
            if (sbBuf.IndexOf("pult_request_") < 0) 
                throw new USBException("USB Respond Error");
        }
        /// <summary>
        /// Перебор последовательных портов и выявление пол имени пульта(Перезапрос 1сек(для поиска))
        /// </summary>
        /// <returns>Список пультов</returns>
        public List<string> GetPultNames()
        {
            _pult2Port.Clear();
            // Out name mask:
            //PM_Pult#FFFF $0002 Get_Pult_Name CRC=850F
            // Out name answer:
            //PM_Pult#0007 $AD53PULT_Name=00002 CRC=450F
            string sbBuf;
            int v;
            string key;
            foreach (SerialPort p in ports)
            {
                try
                {
                    sbBuf = string.Format("PM_Pult#FFFF ${0,4:X4} Get_Pult_Name CRC=", NumPos++);
                    if (NumPos == MaxVal)
                        NumPos = 0;
                    sbBuf = SendData(sbBuf, p);
                    if (sbBuf.Length == 0)
                        throw new USBException("Error Length = 0");
                    if (sbBuf.ToLower().IndexOf("error") >= 0)
                        throw new USBException("USB Respond Error");
                    //складывавает имя пульта
                    v = sbBuf.ToLower().IndexOf("pult_name=");
                    if (v < 0)
                        throw new USBException("USB Respond Error");
                    key = "PM_Pult#" + sbBuf.Substring(v + 10, 4);
                    _pult2Port[key] = p;
                }
                catch (Exception )
                {
                }
            }
            return new List<string>(_pult2Port.Keys);
        }

        /// <summary>
        /// Same query as GetPultNames for one port by name. It does not change the map, and
        /// failures throw to the caller.
        /// </summary>
        public string GetOnePultName(string port)
        {
            string sbBuf;
            int v;
            // Out name mask:
            //PM_Pult#FFFF $0002 Get_Pult_Name CRC=850F
            // Out name answer:
            //PM_Pult#0007 $AD53PULT_Name=00002 CRC=450F
            sbBuf = string.Format("PM_Pult#FFFF ${0,4:X4} Get_Pult_Name CRC=", NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetSerialByPortName(port));
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.ToLower().IndexOf("error") >= 0)
                throw new USBException("USB Respond Error");
            //складывавает имя пульта
            v = sbBuf.ToLower().IndexOf("pult_name=");
            if (v < 0)
                throw new USBException("USB Respond Error");
            string key = "PM_Pult#" + sbBuf.Substring(v + 10, 4);

            return key;
        }
        /// <summary>
        /// Сброс пульта
        /// </summary>
        public void ResetPult(string PultNum)
        {
            //PM_Pult#FFFF $FFF5 RESET CRC=FE54   - запрос
            //PM_Pult#0065 $AD1A SET_MODE=RESET   CRC=CE00  - ответ
            string sbBuf = string.Format("PM_Pult#FFFF ${0,4:X4} Reset CRC=", NumPos++);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByPult(PultNum)).ToLower();
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.IndexOf("set_mode=reset") < 0)
                throw new USBException("USB Respond Error");
        }
        /// <summary>
        /// Установка времени интервала и интевала сигнализации
        /// </summary>
        /// <param name="PultNum">Имя пульта</param>
        /// <param name="iMajorInt">Интервал опроса сигнализации – целое число от 5 до 99 секунд – hex</param>
        /// <param name="AlarmInt">Интервал выдачи информации о произошедшей тревоге при постоянной сигнализации –hex</param>
        public void SetOnePultTime(string PultNum, int iMajorInt, int AlarmInt)
        {
            //PM_Pult#FFFF $AD45 Set_Pult_Int=0100 CRC=1FE9   - запрос
            //PM_Pult#0065 ..$AD1F PULT_INT CRC=B800  - ответ
            string sbBuf = string.Format("{0} ${1,4:X4} Set_Pult_Int={2,2:X2}{3,2:X2} CRC=", PultNum, NumPos++, iMajorInt, AlarmInt);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByPult(PultNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.ToLower().IndexOf("error") >= 0)
                throw new USBException("USB Respond Error");
            if (sbBuf.IndexOf("PULT_INT") < 0)
                throw new USBException("Unrecognized command set_pult_int");
        }
        /// <summary>
        /// Установка Автозапросов Вкл/Выкл
        /// </summary>
        /// <param name="PultNum">Имя пульта</param>
        public void SetAutoReqest(string PultNum, bool bset)
        {
            // The space after "Set_" is part of the command. The reply must contain the same text
            // in upper case.
            string cmd = bset ? "Set_ Req_On" : "Set_ Req_Off";
            //PM_Pult#FFFF $AD46 Set_ Req_Off CRC=F738   - запрос
            // PM_Pult#0065 ..$AD1F PULT_ REQ_OFF CRC=B0FD  - ответ
            //PM_Pult#FFFF $AD46 Set_ Req_On CRC=B900   - запрос
            //PM_Pult#0065 ..$AD1F PULT_ REQ_ON CRC=BF80  - ответ
            string sbBuf = string.Format("{0} ${1,4:X4} {2} CRC=", PultNum, NumPos++, cmd);
            if (NumPos == MaxVal)
                NumPos = 0;
            sbBuf = SendData(sbBuf, GetPortByPult(PultNum));
            //Проверка корректности определения ответа
            if (sbBuf.Length == 0)
                throw new USBException("Error Length = 0");
            if (sbBuf.ToLower().IndexOf("error") >= 0)
                throw new USBException("USB Respond Error");
            if (sbBuf.IndexOf(cmd.ToUpper())  < 0)
                throw new USBException("Unrecognized command set_pult_req");
        }

        /// <summary>
        /// Closes every port and ignores errors, so it can be called more than once.
        /// </summary>
        public void Close()
        {
            if (null != ports)
                foreach (SerialPort p in ports)
                {
                    try
                    {
                        if (p.IsOpen)
                            p.Close();
                    }
                    catch
                    {
                    }
                }
        }
    }
}
