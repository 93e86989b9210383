/*
 * Keeps the user's calculation period (current, begin and end dates, the daily auto-advance flag
 * and the period kind) and converts it to and from one '$'-separated string. GetFromFileCache and
 * GetFromWebService each load that string and pass it to ProcessData, which parses it and, when
 * the current date had to change, writes the rebuilt string to the server and then to the local
 * file. Save writes the local file first, then saves to the server on a background worker behind a
 * modal message form and reports the outcome through Saved. UpdateCountPeriod is a static path
 * that forces a download and moves the current date to today.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.KSCommon {
    public class DateManager : IManagableObject {
        #region Properties

        /// <summary>
        /// Raised only from SavingPeriodCompleted; when Received fails to get a service, the form
        /// is closed without raising it.
        /// </summary>
        public event AsyncCompletedHandler Saved;

        public DateTime Current {
            get { return m_current; }
            set { m_current = value; }
        }

        public DateTime Begin {
            get { return m_begin; }
            set { m_begin = value; }
        }

        public DateTime End {
            get { return m_end; }
            set { m_end = value; }
        }

        public bool ChangeDateEveryDay {
            get { return m_changeDateEveryDay; }
            set { m_changeDateEveryDay = value; }
        }

        public int ShowFor {
            get { return m_showFor; }
            set { m_showFor = value; }
        }

        public string[] ShowForList {
            get { return m_showForList; }
            set { m_showForList = value; }
        }

        public ObjectManagerParams ManagerParams {
            get { return m_objectManagerParams; }
        }

        #endregion

        #region Members

        /// <summary>
        /// Tells UpdatePeriodParams which date was edited and so which end of the period stays
        /// fixed.
        /// </summary>
        public enum BaseDate {
            bdCurrent,
            bdBegin,
            bdEnd
        }

        /// <summary>
        /// Modal "saving" form shown by Save and closed by Received on failure or by
        /// SavingPeriodCompleted.
        /// </summary>
        Forms.FormMessage m_form = null;

        string m_dateString;

        /// <summary>
        /// Set during parsing when the server copy must be rewritten; ProcessData reads it.
        /// </summary>
        bool m_updateAtServer;

        DateTime m_current;
        DateTime m_begin;
        DateTime m_end;

        bool m_changeDateEveryDay;

        int m_showFor;

        string[] m_showForList;

        readonly ObjectManagerParams m_objectManagerParams;

        #endregion

        #region Constructor

        /// <summary>
        /// Private; instances come from GetDateManager. Parsing the null string sets all three
        /// dates to now.
        /// </summary>
        DateManager( string dateString )
        {
            m_objectManagerParams = new ObjectManagerParams();
            m_objectManagerParams.connectionString = SmartClientSettings.ConnectionString;
            m_objectManagerParams.fileName = Mapper.FilePath( "dates.xml" );
            m_objectManagerParams.isDownloadForced = SmartClientSettings.ForceDates;

            m_dateString = dateString;
            ParseDateString();
        }

        #endregion

        #region Private

        /// <summary>
        /// Produces, for example, "current_X$begin_Y$end_Z$cded_1$list_2#…labels", which
        /// ParseDateString reads back. The label list is always the fixed one written here rather
        /// than m_showForList, and only the first digit of m_showFor survives a round trip, so 12
        /// would be read back as 1.
        /// </summary>
        string PrepareDateString()
        {
            string cur = DateTimeConverter.ToSqlForm( m_current );
            string begin = DateTimeConverter.ToSqlForm( m_begin );
            string end = DateTimeConverter.ToSqlForm( m_end );

            string changeDateEveryDay = (m_changeDateEveryDay ? "1" : "0");
            string stShowFor = m_showFor.ToString();
            return string.Format( "current_{0}$begin_{1}$end_{2}$cded_{3}$list_{4}#За месяц#За неделю#За день#За период", cur, begin, end, changeDateEveryDay, stShowFor );
        }

        void ParseDateString()
        {
            m_updateAtServer = false;
            // An empty string or one without exactly five '$' parts resets the three dates to now
            // and leaves the flag, period kind and labels as they were.
            if( m_dateString == null || m_dateString.Trim() == string.Empty ) {
                m_current = DateTime.Now;
                m_end = DateTime.Now;
                m_begin = DateTime.Now;
                return;
            }

            string[] parts = m_dateString.Split( '$' );
            if( parts.Length != 5 ) {
                m_current = DateTime.Now;
                m_end = DateTime.Now;
                m_begin = DateTime.Now;
                return;
            }

            foreach( string part in parts ) {
                // Only the key is lower-cased before matching, so keys are case-insensitive and the
                // values, such as the period-kind labels, keep their case; a token with no "_"
                // leaves keyValue[1] out of range and throws.
                string[] keyValue = part.Split( '_' );
                switch( keyValue[0].ToLower() ) {
                    case "current":
                        try {
                            m_current = DateTimeConverter.ConvertDT( keyValue[1] );
                        }
                        catch {
                            // The fallback format is tried only when ConvertDT throws; success
                            // marks the server copy for rewriting in the primary form, and a
                            // failure here propagates.
                            m_current = DateTime.ParseExact( keyValue[1], "yyyyddMM", System.Globalization.CultureInfo.CurrentCulture );
                            m_updateAtServer = true;
                        }
                        break;

                    case "begin":
                        m_begin = DateTimeConverter.ConvertDT( keyValue[1] );
                        break;

                    case "end":
                        m_end = DateTimeConverter.ConvertDT( keyValue[1] );
                        break;

                    case "cded":
                        m_changeDateEveryDay = (keyValue[1] == "1");
                        break;

                    case "list":
                        // "2#A#B" gives m_showFor 2 and the labels ["A","B"]: the digit and the
                        // '#' after it are dropped before splitting.
                        m_showFor = Convert.ToInt32( keyValue[1][0].ToString() );
                        keyValue[1] = keyValue[1].Remove( 0, 2 );
                        m_showForList = keyValue[1].Split( '#' );
                        break;
                }
            }

            // With daily auto-advance the current date is always moved to today and the period is
            // rebuilt around it; the server is updated when the day actually changed, or when the
            // current date was read in the fallback format above.
            if( m_changeDateEveryDay ) {
                m_updateAtServer |= (m_current.ToString( "ddMMyyyy" ) != DateTime.Now.ToString( "ddMMyyyy" ));
                m_current = DateTime.Now;
                UpdatePeriodParams( BaseDate.bdCurrent );
            }
        }

        public static DateManager GetDateManager()
        {
            return new DateManager( null );
        }

        /// <summary>
        /// Does nothing when no string is loaded. The server update runs synchronously on the
        /// calling thread and only when online; the local file is written only after the server
        /// accepted the save.
        /// </summary>
        void ProcessData()
        {
            if( Misc.IsStringEmpty( m_dateString ) ) {
                return;
            }

            ParseDateString();

            if( m_updateAtServer && ObjectManager.IsOnline ) {
                try {
                    ServerResult result = ServiceWrapper.GetService( SmartClientSettings.ConnectionString );
                    if( result.Success ) {
                        result = SaveToServer( (result as ServerGetResult).Service );
                        if( result.Success ) {
                            SetLocalUserDate();
                        }
                    }
                    // The result is stored whether or not the save succeeded, and the message
                    // prefix is then applied to it.
                    ManagerParams.Result = result;
                }
                catch( System.Net.WebException e ) {
                    ClientLogger.Error( "WebException при обновлении расчетного периода.", e );
                    ManagerParams.Result = ServiceWrapper.GetResultObject( null, e );
                }

                ManagerParams.Result.UserMessage = string.Format( "Обновление расчетного периода. {0}", ManagerParams.Result.UserMessage );
            }
        }

        /// <summary>
        /// False when ObjectManager cannot be prepared or the managed object is not a non-empty
        /// string, since the "as string" cast yields null for other types.
        /// </summary>
        public bool GetData()
        {
            ClientLogger.Debug( "Получаем расчетный период" );
            ObjectManager manager = ObjectManager.PrepareManager( this );
            if( manager == null ) {
                return false;
            }

            m_dateString = manager.GetManagedObject() as string;
            return (!Misc.IsStringEmpty( m_dateString ));
        }

        /// <summary>
        /// Writes to the same dates.xml path that GetFromFileCache deserializes from.
        /// </summary>
        void SetLocalUserDate()
        {
            ClientLogger.Debug( string.Format( "Сохраняем даты на локале [{0}]", this ) );
            string dateString = PrepareDateString();
            ObjectSerializer.Serialize( Mapper.FilePath( "dates.xml" ), dateString );
            ClientLogger.Debug( "Даты сохранены" );
        }

        #endregion

        #region Public

        /// <summary>
        /// The local file is written before the server is reached, so it keeps the new dates even
        /// if the server save fails.
        /// </summary>
        public void Save()
        {
            SetLocalUserDate();

            ServiceWrapper sw = new ServiceWrapper();
            sw.ServiceReceived += new global::KSCommon.Services.ServiceResivedHandler( Received );
            // The form is shown only when the asynchronous request started; ShowDialog blocks
            // until one of the callbacks closes it.
            if( sw.GetServiceAsync( SmartClientSettings.ConnectionString ) ) {
                m_form = new Forms.FormMessage( "Сохранение", "Сохранение расчетного периода" );
                m_form.ShowDialog();
            }
        }

        /// <summary>
        /// A failed or service-less result is stored in ManagerParams and ends the save; otherwise
        /// the server call moves to a worker and its result arrives in SavingPeriodCompleted.
        /// </summary>
        void Received( global::KSCommon.Services.ServerGetResult result )
        {
            if( !result.Success || result.Service == null ) {
                m_objectManagerParams.Result = result;
                if( m_form != null && !m_form.IsDisposed ) {
                    m_form.Close();
                    m_form = null;
                }
                return;
            }

            Utils.StartToWork( new System.ComponentModel.DoWorkEventHandler( SavingPeriod ),
                new System.ComponentModel.RunWorkerCompletedEventHandler( SavingPeriodCompleted ), result.Service );
        }

        void SavingPeriod( object sender, System.ComponentModel.DoWorkEventArgs e )
        {
            e.Result = SaveToServer( e.Argument as global::KSCommon.Services.KSSmartService );
        }

        /// <summary>
        /// Shared by three paths: synchronous in ProcessData and UpdateServiceRecieved, and on a
        /// worker in SavingPeriod. A null service returns a failed result without any call, and
        /// exceptions become a result instead of propagating.
        /// </summary>
        global::KSCommon.Services.ServerResult SaveToServer( global::KSCommon.Services.KSSmartService service )
        {
            if( service == null ) {
                return ServiceWrapper.GetResultObject( null, false );
            }

            try {
                global::KSCommon.Services.ServerResult result = service.SetDateTime( SmartClientSettings.ConnectionString, PrepareDateString() );
                if( result.Success ) {
                    ClientLogger.Debug( "Даты сохранены" );
                }
                else {
                    ClientLogger.Error( string.Format( "Ошибка на сервисе при сохранении расчетного периода. {0}", result.LogMessage ) );
                }
                return result;
            }
            catch( Exception e ) {
                ClientLogger.Error( "Ошибка при сохранении лицевого счета по умолчанию", e );
                return ServiceWrapper.GetResultObject( null, e );
            }
        }

        void SavingPeriodCompleted( object sender, System.ComponentModel.RunWorkerCompletedEventArgs e )
        {
            if( m_form != null && !m_form.IsDisposed ) {
                m_form.Close();
            }

            global::KSCommon.Services.ServerResult result = e.Result as global::KSCommon.Services.ServerResult;

            // A true return from ShowErrMsg is reported to Saved as Error; anything else,
            // including a null result, is reported as Success.
            if( CommonUtils.ShowErrMsg( result, "Ошибка сохранение лицевого счета по умолчанию. " ) ) {
                OnSaved( OperationResult.Error );
            }
            else {
                OnSaved( OperationResult.Success );
            }
        }

        void OnSaved( OperationResult result )
        {
            if( Saved != null ) {
                Saved( this, result );
            }
        }

        /// <summary>
        /// Any failure is logged and yields "". An empty cache leaves the constructor's dates in
        /// place, because ProcessData returns early on an empty string.
        /// </summary>
        public object GetFromFileCache()
        {
            try {
                object cached = ObjectSerializer.Deserialize( m_objectManagerParams.fileName, typeof( string ) );
                m_dateString = Misc.IsStringEmpty( cached ) ? "" : cached.ToString();
                ProcessData();
                return m_dateString;
            }
            catch( Exception e ) {
                ClientLogger.Error( "Ошибка загружки расчетного периода из кэша.", e );
                return "";
            }
        }

        /// <summary>
        /// Returns null when the service reports failure or sends no data, with
        /// ManagerParams.Result already set; unlike the cache path, exceptions are logged and
        /// rethrown.
        /// </summary>
        public object GetFromWebService( global::KSCommon.Services.KSSmartService service )
        {
            ClientLogger.Debug( string.Format( "Пытаемся получить даты через сервис [{0}]", ManagerParams ) );
            try {
                global::KSCommon.Services.ServerResult result = service.GetDates( m_objectManagerParams.connectionString );
                ManagerParams.Result = result;
                if( !result.Success ) {
                    ClientLogger.Error( string.Format( "Ошибка на сервисе при получении расчетного периода.{0}", result.LogMessage ) );
                    return null;
                }

                byte[] data = (result as global::KSCommon.Services.ServerQueryResult).Data as byte[];
                if( data == null || data.Length == 0 ) {
                    return null;
                }

                data = Zipper.Decompress( data );
                if( data == null || data.Length == 0 ) {
                    return null;
                }

                ClientLogger.Debug( string.Format( "Даты получены {0}", Encoding.Unicode.GetString( data ).TrimEnd( new char[1] { '\0' } ) ) );
                // The decompressed bytes are decoded as UTF-16 and trailing NUL characters are
                // trimmed before parsing.
                m_dateString = Encoding.Unicode.GetString( data ).TrimEnd( new char[1] { '\0' } );
                ProcessData();
                return m_dateString;
            }
            catch( Exception e ) {
                ClientLogger.Error( "Exception при получении расчетного периода", e );
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the period from the edited date: kind 1 spans one month, kind 2 spans 7 days
        /// and kind 3 spans 1 day, kind 4 returns at once, and any other kind keeps Begin. For
        /// example, with kind 2 and Current on the 15th, bdCurrent uses -7 and gives Begin on the
        /// 8th and End on the 15th. bdBegin with Begin on the 1st uses +7 and gives the 1st to the
        /// 8th.
        /// </summary>
        public void UpdatePeriodParams( BaseDate ChangedDate )
        {
            if( ShowFor == 4 ) return;
            int koeff = -1; //если меняем текущую дату, то с удалением дня нам надо уменьшать интервал
            DateTime WorkDate;
            switch( ChangedDate ) {
                case BaseDate.bdCurrent:
                    WorkDate = Current;
                    break;
                case BaseDate.bdEnd:
                    WorkDate = End;
                    break;
                case BaseDate.bdBegin:
                    WorkDate = Begin;
                    koeff = 1;
                    break;
                default:
                    WorkDate = End;
                    break;
            }

            DateTime BeginDate;
            switch( ShowFor ) {
                case 1:
                    BeginDate = WorkDate.AddMonths( koeff );
                    break;
                case 2:
                    BeginDate = WorkDate.AddDays( koeff * 7 );
                    break;
                case 3:
                    BeginDate = WorkDate.AddDays( koeff );
                    break;
                default:
                    BeginDate = Begin;
                    break;
            }
            // Orders the two dates so that Begin never ends up after End, whichever direction the
            // offset went.
            if( BeginDate.CompareTo( WorkDate ) > 0 ) {
                Begin = WorkDate;
                End = BeginDate;
            }
            else {
                Begin = BeginDate;
                End = WorkDate;
            }
        }

        public override string ToString()
        {
            return PrepareDateString();
        }

        #endregion

        #region Static members

        /// <summary>
        /// Holds the manager for UpdateServiceRecieved; a later UpdateCountPeriod replaces it
        /// before any earlier callback runs.
        /// </summary>
        static DateManager m_updateManager;
        /// <summary>
        /// Only acts when auto-advance is on and the loaded current day differs from today; then it
        /// writes today locally and starts an asynchronous server save.
        /// </summary>
        public static void UpdateCountPeriod()
        {
            m_updateManager = GetDateManager();
            m_updateManager.ManagerParams.isDownloadForced = true;
            if( !m_updateManager.GetData() ) {
                return;
            }

            if( m_updateManager.ChangeDateEveryDay ) {
                DateTime current = m_updateManager.Current;
                if( current.ToString( "ddMMyyyy" ) != DateTime.Now.ToString( "ddMMyyyy" ) ) {
                    m_updateManager.Current = DateTime.Now;
                    m_updateManager.SetLocalUserDate();

                    ServiceWrapper sw = new ServiceWrapper();
                    sw.ServiceReceived += new global::KSCommon.Services.ServiceResivedHandler( UpdateServiceRecieved );
                    sw.GetServiceAsync( SmartClientSettings.ConnectionString );
                }
            }

        }

        /// <summary>
        /// Saves whichever manager is currently in m_updateManager; the SaveToServer result is not
        /// used, and a failed or null result skips the save.
        /// </summary>
        public static void UpdateServiceRecieved( global::KSCommon.Services.ServerGetResult res )
        {
            if( res != null && res.Success ) {
                m_updateManager.SaveToServer( res.Service );
            }
        }



        #endregion
    }

}
