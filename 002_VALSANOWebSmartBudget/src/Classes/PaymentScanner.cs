using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Static wrapper over the native scanner library, bound at run time through LoadLibrary and
    /// GetProcAddress; the delegates stay null until LoadScannerLibrary succeeds.
    /// </summary>
    public class PaymentScanner
    {
        [DllImport("kernel32", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
        private static extern int GetProcAddress(IntPtr hModule, string lpProcName);

        #region Private Members

        private static bool m_delegatesInitialized = false;
        private static ApiInitDelegate ApiInit;
        private static HardwareBeepDelegate HardwareBeep;
        private static GetVersionDelegate GetVersion;
        private static GetErrorStrSDelegate GetErrorStrS;
        private static GetApiDataDelegate GetApiData;
        private static GetXMLDataDelegate GetXMLData;
        private static ApiDoneDelegate ApiDone;

        #endregion

        #region Delegates

        /// <summary>
        /// The delegate signatures must match the native exports exactly, since a mismatch corrupts
        /// the stack when called.
        /// </summary>
        private delegate long ApiInitDelegate(string path);
        private delegate void HardwareBeepDelegate(int count);
        private delegate int GetVersionDelegate(int bufSize, StringBuilder buffer, ref int realCount);
        private delegate string GetErrorStrSDelegate(int errCode);
        private delegate int GetApiDataDelegate(int bufSize, StringBuilder buffer, ref int realCount);
        private delegate int GetXMLDataDelegate(int bufSize, StringBuilder buffer, ref int realCount);
        private delegate void ApiDoneDelegate();

        #endregion

        #region Constructors

        private PaymentScanner()
        { }

        #endregion

        #region Methods

        private static void InitDelegates(IntPtr hLib)
        {
            ApiInit = GetDelegate<ApiInitDelegate>(hLib, "ApiInit");

            GetVersion = GetDelegate<GetVersionDelegate>(hLib, "GetVersion");

            GetErrorStrS = GetDelegate<GetErrorStrSDelegate>(hLib, "GetErrorStrS");

            HardwareBeep = GetDelegate<HardwareBeepDelegate>(hLib, "HardwareBeep");

            GetApiData = GetDelegate<GetApiDataDelegate>(hLib, "GetApiData");

            GetXMLData = GetDelegate<GetXMLDataDelegate>(hLib, "GetXMLData");

            ApiDone = GetDelegate<ApiDoneDelegate>(hLib, "ApiDone");
        }

        /// <summary>
        /// Загрузка утилиты
        /// </summary>
        /// <param name="path">путь к библиотеке</param>
        /// <returns>0 - Ошибка отсутствует, иначе код ошибки</returns>
        public static long LoadScannerLibrary(string path)
        {
            // Loading runs until it succeeds; later calls return 0 without reinitialising until
            // CloseLibrary clears the flag.
            if (!m_delegatesInitialized)
            {
                if (Misc.IsStringEmpty(path))
                    path = "BPKnlApi.dll";

                IntPtr hLib = LoadLibrary(path);
                if (hLib == IntPtr.Zero)
                    throw new FileNotFoundException("No library", path);

                InitDelegates(hLib);

                // The library is initialised from its own directory; for the bare default name
                // this directory is an empty string.
                long result = ApiInit(Path.GetDirectoryName(path));
                if (result == 0)
                    HardwareBeep(1); //бибикнуть один раз
                else
                {
                    ClientLogger.Error(string.Format("Ошибка инициализации считывателя платежек. {0}", GetErrorStrS((int)result)));
                    HardwareBeep(3);
                }

                // The flag is set only when ApiInit succeeds, so a failed load is tried again on the
                // next call.
                m_delegatesInitialized = (result == 0);
                return result;
            }

            return 0;
        }

        private static T GetDelegate<T>(IntPtr hLib, string functionName)
        {
            // GetProcAddress returns zero for a missing export, and the delegate is then built
            // over a null pointer.
            int procAddress = GetProcAddress(hLib, functionName);

            object procDelegate = Marshal.GetDelegateForFunctionPointer(new IntPtr(procAddress), typeof(T));

            return ((T)procDelegate);
        }

        /// <summary>
        /// Получить сообщение об ошибке
        /// </summary>
        /// <param name="errCode">Код ошибки</param>
        /// <returns>Сообщение об ошибке</returns>
        public static string GetErrorMessage(int errCode)
        {
            if (errCode < 0)
            {
                // Negative codes are local loader codes answered without calling the library; -2
                // means the library file was not found.
                switch (errCode)
                {
                    case -2:
                        return "Файл библиотеки не найден";
                    default:
                        return "Ошибка инициализации библиотеки";
                }

            }
            // Before loading there is no native lookup, so positive codes give an empty message.
            if (GetErrorStrS == null)
                return "";

            return GetErrorStrS(errCode);
        }

        /// <summary>
        /// Получить версию библиотеки считывателя
        /// </summary>
        /// <param name="version">Версия</param>
        /// <returns>Код результата</returns>
        public static int GetLibVersion(out string version)
        {
            version = "";
            if (GetVersion == null)
                return -1;

            int bufferSize = 512;
            StringBuilder buffer = new StringBuilder(bufferSize);
            int retCode;
            // Return code 9 means the buffer is too small; the loop retries with a buffer twice the
            // reported length until the library reports something other than 9.
            do
            {
                retCode = GetVersion(bufferSize, buffer, ref bufferSize);
                if (retCode == 9)
                {
                    bufferSize *= 2;
                    buffer = new StringBuilder(bufferSize);
                }

            } while (retCode == 9);

            if (retCode == 0)
                version = buffer.ToString(0, bufferSize);

            return retCode;
        }

        /// <summary>
        ///  Получить данные считанные со сканнера
        /// </summary>
        /// <param name="xmlData">XML данные с КСЛ без AF, сведения о задаче и документе без предварительного удаления DocInfo. </param>
        /// <returns>Код результата</returns>
        public static int GetPaymentXMLData(out string xmlData)
        {
            xmlData = "";
            if (GetXMLData == null)
                return -1;

            int bufferSize = 10;
            int retCode;
            StringBuilder buffer = new StringBuilder(bufferSize);

            bool reinit = true;
            do
            {
                retCode = GetXMLData(bufferSize, buffer, ref bufferSize);

                // A first success that reports zero length is treated as a stale state: GetApiData
                // is called with size 0, then the loop is forced to retry once with a fresh
                // buffer.
                if (reinit && retCode == 0 && bufferSize == 0)
                {
                    retCode = GetApiData(0, buffer, ref bufferSize);// отказ
                    retCode = 9; //для сброса буфера
                    bufferSize = 1;
                    reinit = false;
                }

                if (retCode == 9)
                {
                    // Growth starts from the reported length, e.g. 1 becomes 2 and 10 becomes 20,
                    // and a new builder is allocated for each retry.
                    bufferSize *= 2;
                    buffer = new StringBuilder(bufferSize);
                }

            } while (retCode == 9);

            if (retCode == 0)
                xmlData = buffer.ToString(0, bufferSize);

            return retCode;
        }

        /// <summary>
        /// Закрыть библиотеку
        /// </summary>
        /// <returns>false - если библиотека не была загружена</returns>
        public static bool CloseLibrary()
        {
            if (ApiDone == null)
                return false;

            ApiDone();
            // The delegates are kept after ApiDone; only the flag is cleared, so the next
            // LoadScannerLibrary reloads and rebinds them.
            m_delegatesInitialized = false;

            return true;
        }
        #endregion

    }
}
